/*
 * Wraps the calls made through the RestApiHelper.Instance singleton for sign-in, contacts,
 * profiles, Wi-Fi, group chats, emoticons, push registration and sticker packs. Most methods pass
 * the server response to ProcessResponce, which returns a default value on a null response, calls
 * the subclass's Exit when the token has expired, and otherwise runs a success callback.
 * Successful contact and profile results are written into the local cache through CacheUtils,
 * which also holds the token, contact list and push-registration state. Initialize must supply
 * JabberUtils before the parameterless SyncContacts runs, because its success path updates the
 * roster through that field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gem.Core.Model;
using Gem.Rest;
using Gem.SQLite.BL;
using Gem.SQLite.DAL;
using Gem.SQLite.Responses;
using Jabber;
using Profile = Gem.SQLite.BL.Profile;

namespace Gem.Core
{
    /// <summary>
    /// Abstract so that each platform subclass supplies the hooks at the bottom: what to do on an
    /// expired token, how to report updates, and how to ping the service.
    /// </summary>
    public abstract class RestUtils
    {
        /// <summary>
        /// Not set by the constructor, so it stays null until Initialize is called; only the
        /// contact-sync success path reads it.
        /// </summary>
        private JabberUtils _jabberUtils;
        private readonly CacheUtils _cacheUtils;

        protected RestUtils(CacheUtils cacheUtils)
        {
            _cacheUtils = cacheUtils;
        }

        /// <summary>
        /// Kept apart from the constructor, so a subclass can be built before the Jabber layer
        /// exists and wired up later.
        /// </summary>
        public void Initialize(JabberUtils jabberUtils)
        {
            _jabberUtils = jabberUtils;
        }

        #region Auth

        /// <summary>
        /// Passes the helper's result straight back; no token is involved, so there is no expiry
        /// handling here.
        /// </summary>
        public RequestCode SendSms(string phoneNumber, string countryCode, string appVersion)
        {
            var code = RestApiHelper.Instance.SendCode(phoneNumber, countryCode, appVersion);

            return code;
        }

        public string SignUp(string phoneNumber, string nickname, string deviceInfo, string deviceId, string appVersion,
            string phoneCode, string guid)
        {
            var errorMessage = string.Empty;
            // Only a successful response yields the token; the error text written to errorMessage
            // is not passed on, so callers see null for every kind of failure.
            var result = RestApiHelper.Instance.SingUp(phoneNumber, nickname, deviceInfo, deviceId, appVersion, phoneCode, guid,
                out errorMessage);

            if (result != null && result.isSuccess)
            {
                return result.data.token;
            }

            return null;
        }

        /// <summary>
        /// Returns the raw result without ProcessResponce, so Exit is never triggered from here.
        /// </summary>
        public SignInResult SignIn(string phone, string deviceInfo, string deviceId, string appVersion)
        {
            var res = RestApiHelper.Instance.SingIn(phone, deviceInfo, deviceId, appVersion);
            return res;
        }

        public void SignOut(string token)
        {
            // The response is not inspected; sign-out reports nothing back to the caller.
            var responce = RestApiHelper.Instance.SingOut(token);
        }

        public RequestCode RequestCode(string phone, string countryCode, string deviceId, string appVersion)
        {
            var res = RestApiHelper.Instance.RequestCode(phone, countryCode, deviceId, appVersion);
            return res;
        }

        /// <summary>
        /// Same contract as SignUp: the new token on success, null on a null or failed response.
        /// </summary>
        public string SignInWithCode(string phoneNumber, string deviceInfo, string phoneCode, string guid, string appVersion)
        {
            var result = RestApiHelper.Instance.SignInWithCode(phoneNumber, deviceInfo, phoneCode, guid, appVersion);

            if (result != null && result.isSuccess)
            {
                return result.data.token;
            }

            return null;
        }

        #endregion

        #region Contacts

        /// <summary>
        /// Reloads the contact list into the cache first, so the request reflects current storage
        /// rather than a stale in-memory list.
        /// </summary>
        public void SyncContacts()
        {
            _cacheUtils.LoadContactList();
            var contactsRequest =
                _cacheUtils.GetContactList()
                    .Select(x => new ContactRequest(x.Nickname, x.Phone))
                    .ToArray();

            // Records how many contacts were sent, before the request is made, so the count is
            // stored even if the sync then fails.
            _cacheUtils.UpdateContactListCount(contactsRequest.Count());

            // The bool from the private overload is dropped; the caller learns about success only
            // through ShowContactsWereUpdated.
            SyncContacts(contactsRequest, _cacheUtils.Token);
        }

        /// <summary>
        /// Sends the contacts with the token and, on success, writes every profile the server
        /// returns into the cache. It returns false on a null, failed or expired response, and an
        /// expired token also calls Exit.
        /// </summary>
        bool SyncContacts(ContactRequest[] contacts, string token)
        {
            var res = RestApiHelper.Instance.SyncContacts(contacts, token);
            return ProcessResponce(token, res, () =>
            {
                if (res.isSuccess)
                {
                    foreach (Profile gemProfile in res.data.contacts)
                    {
                        // Each returned profile becomes a Contact built with 0 as its second
                        // argument, and is inserted or updated one at a time.
                        _cacheUtils.InsertOrUpdateGemListItem(new Contact(gemProfile, 0));
                    }
                    // The UI is told about the update before the roster refresh; both run only
                    // after all profiles are cached.
                    ShowContactsWereUpdated();
                    _jabberUtils.UpdateRoaster();
                    return true;
                }
                return false;
            });
        }

        #endregion

        #region Profile

        /// <summary>
        /// Static, so it cannot reach Exit, and the upload result is discarded; an expired token
        /// goes unnoticed here.
        /// </summary>
        public static void UploadPicture(string phone, byte[] image, string token)
        {
            var avatarResult = RestApiHelper.Instance.UploadAvatar(phone, image, token);
        }

        public bool UploadChatPicture(string phone, byte[] image, string token, out string smallUrl, out string bigUrl)
        {
            // Both URLs start as null, so on any failure the caller gets a false result together
            // with two null URLs.
            smallUrl = null;
            bigUrl = null;
            var res = RestApiHelper.Instance.UploadPicture(phone, image, token);
            if (res != null && res.isSuccess)
            {
                smallUrl = res.data.smallPictureUrl;
                bigUrl = res.data.bigPictureUrl;
            }
            // An expired token gives false and calls Exit, even though the URLs were already left
            // null above.
            return ProcessResponce(token, res, () => res.isSuccess);
        }

        public bool UpdateProfile(string phone, string nickname, byte[] image, string token)
        {
            var errorMessage = string.Empty;
            // On success the cached record for this phone is updated or created; the returned
            // error text is not used.
            var res = RestApiHelper.Instance.UpdateProfile(phone, nickname, image, token, out errorMessage);
            return ProcessResponce(token, res, () =>
                { 
                //update profile in local DB
                var item = _cacheUtils.GetGemUser(phone);
                if (item == null)
                { 
                    // A user not yet in the cache gets Id 0 and takes the avatar URLs exactly as
                    // returned, even when they are empty.
                    item = new Gem.SQLite.BL.Contact
                           {
                               Id = 0,
                               Nickname = nickname,
                               Phone = phone,
                               LargePhotoUrl = res.data.bigavatarurl,
                               SmallPhotoUrl = res.data.smallavatarurl
                           };
                }
                else
                { 

                    item.Nickname = nickname;

                    // For an existing record the photo URLs are replaced only when the server sent
                    // non-empty ones, so changing just the nickname keeps the old photos.
                    if (!string.IsNullOrEmpty(res.data.smallavatarurl))
                        item.SmallPhotoUrl = res.data.smallavatarurl;
                    if (!string.IsNullOrEmpty(res.data.bigavatarurl)) 
                        item.LargePhotoUrl = res.data.bigavatarurl;
                }

                _cacheUtils.InsertOrUpdateGemListItem(item);
                return true;
            });
        }

        /// <summary>
        /// Checks run in a fixed order: a null response comes first, then token expiry, then
        /// success. An expired response therefore never runs the callback even if isSuccess is also
        /// set. default(TRet) is false for bool, null for references and 0 for int, which is what
        /// each failing wrapper returns.
        /// </summary>
        TRet ProcessResponce<TResp, TRet>(string token, TResp responce, Func<TRet> success) where TResp : BaseResponce
        {
            if (responce == null)
                return default(TRet);

            if (responce.isTokenExpired)
            {
                // After Exit the method falls through to return the default value; the callback is
                // skipped.
                Exit(token);
            }
            else if (responce.isSuccess)
            {
                return success();
            }

            return default(TRet);
        }

        #endregion

        #region Profile

        /// <summary>
        /// Overwrites the cached record with the server's profile, including its profileid, then
        /// tells the UI through ShowProfileWasUpdated.
        /// </summary>
        public bool RefreshProfile(string phone, string token)
        {
            var res = RestApiHelper.Instance.GetProfile(phone, token);
            return ProcessResponce(token, res, () =>
            {
                var item = new Gem.SQLite.BL.Contact()
                {
                    Id = res.data.profileid,
                    Nickname = res.data.nickname,
                    Phone = phone,
                    SmallPhotoUrl = res.data.smallavatarurl,
                    LargePhotoUrl = res.data.bigavatarurl
                };
                _cacheUtils.InsertOrUpdateGemListItem(item);
                ShowProfileWasUpdated();
                return true;
            });
        }

        /// <summary>
        /// The request list keeps the same phone from being fetched twice at once: a call that
        /// finds the phone already listed returns null at once and does not wait for the other
        /// fetch.
        /// </summary>
        public Gem.SQLite.BL.Contact GetProfile(string phone, string token)
        {
            if (!_cacheUtils.CheckProfileRequestList(phone))
            {
                _cacheUtils.AddToProfileRequestList(phone);
                var res = RestApiHelper.Instance.GetProfile(phone, token);
                // The phone leaves the request list once the fetch is done, whatever the answer,
                // so a later call asks again.
                _cacheUtils.RemoveFromProfileRequestList(phone);
                // Unlike RefreshProfile, this does not call ShowProfileWasUpdated; it caches the
                // profile and returns the same object.
                return ProcessResponce(token, res, () =>
                   {
                       var profile = new Gem.SQLite.BL.Contact()
                       {
                           Id = res.data.profileid,
                           Nickname = res.data.nickname,
                           Phone = phone,
                           SmallPhotoUrl = res.data.smallavatarurl,
                           LargePhotoUrl = res.data.bigavatarurl
                       };
                       _cacheUtils.InsertOrUpdateGemListItem(profile);
                       return profile;
                   });
            }
            return null;
        }

        #endregion

        #region WiFi 

        public int AddWifi(WifiData wifiData, string token)
        {
            var res = RestApiHelper.Instance.AddWifi(wifiData, token);
            // Returns 0 on success, the server's error code when it rejects the add, and -1 when
            // there is no response.
            var code = ProcessResponce(token, res, () =>
            {
                // ProcessResponce only calls this callback when isSuccess is true, so inside it
                // the result is 0.
                if (res.isSuccess)
                    return 0;
                return res.errorMessage.code;
                });
            // The final code is chosen here instead of relying on ProcessResponce. Example: a
            // success gives code 0 and returns 0. A rejection with error code 5 makes
            // ProcessResponce return 0, but because isSuccess is false this line returns 5. A null
            // response returns -1.
            return res == null ? -1 : res.isSuccess ? code : res.errorMessage.code;
        }

        /// <summary>
        /// only chechk wifi
        /// </summary>
        public async Task<List<Wifi>> CheckWifiAsync(List<WifiData> wifiData, string token)
        {
            var res = await RestApiHelper.Instance.CheckWiFiAsync(wifiData, token);
            // A null or expired response yields null rather than an exception; an expired token
            // also calls Exit.
            return ProcessResponce(token, res, () =>
            {
                if (!res.isSuccess)
                    throw new Exception("CheckWifiAsync(), result.isSuccess == false");
                return res.data.checkWifiResponseItems;
            });
        }

        [Obsolete]
        public List<Wifi> CheckWifi(List<WifiData> wifiData, string token)
        {
            var res = RestApiHelper.Instance.CheckWiFi(wifiData, token);
            // Synchronous form; it returns null when the server sends no item list, as well as on
            // any failure.
            return ProcessResponce(token, res, () =>
            {
                if (res.isSuccess && res.data.checkWifiResponseItems != null)
                    return res.data.checkWifiResponseItems;
                return null;
            });
        }

        public async Task<List<Wifi>> GetWiFiForPhoneAsync(string token)
        {
            var res = await RestApiHelper.Instance.GetWiFiForPhoneAsync(token);
            // Returns the server's scan results for this account; null on a null or expired
            // response.
            return ProcessResponce(token, res, () =>
            {
                if (!res.isSuccess)
                    throw new Exception("GetWiFiForPhoneAsync(), result.isSuccess == false");
                return res.data.scanResults;
            });
        }

        [Obsolete]
        public List<Wifi> GetWiFiForPhone(string token)
        {
            // Synchronous form of the call above; a missing scanResults list also gives null.
            var res = RestApiHelper.Instance.GetWiFiForPhone(token);
            return ProcessResponce(token, res, () =>
            {
                if (res.isSuccess && res.data.scanResults != null)
                    return res.data.scanResults;
                return null;
            });
        }

        public bool UpdateWifi(WifiData wifiData, WifiStatus type, string token)
        {
            // The status value is sent as given; the result is true only for a non-null,
            // successful, unexpired response.
            var res = RestApiHelper.Instance.UpdateWifi(wifiData, type, token);
            return ProcessResponce(token, res, () =>
            {
                if (res != null && res.isSuccess)
                    return true;
                return false;
            });
        }

        public bool HideWifi(int wifiId, string token)
        {
            // Identifies the network only by its id; same true/false contract as UpdateWifi.
            var res = RestApiHelper.Instance.HideWifi(wifiId, token);
            return ProcessResponce(token, res, () =>
            {
                if (res != null && res.isSuccess)
                    return true;
                return false;
            });
        }

        public List<WifiData> WifiMap(string coords, double radius, string token)
        {
            // The coordinate string and radius go to the server unchanged; no parsing or range
            // check is done here.
            var res = RestApiHelper.Instance.WifiMap(coords, radius, token);
            return ProcessResponce(token, res, () =>
            {
                if (res != null && res.isSuccess)
                    return res.data.scanResults;
                return null;
            });
        }

        public List<WifiData> MapWiFiSquare(string northeast, string southwest, string token)
        {
            // Queries by two corner strings instead of a centre and radius; it returns the same
            // kind of list as WifiMap.
            var res = RestApiHelper.Instance.MapWiFiSquare(northeast, southwest, token);
            return ProcessResponce(token, res, () =>
            {
                if (res != null && res.isSuccess)
                    return res.data.scanResults;
                return null;
            });
        }

        public Statistic GetWifiStatistics(string token)
        {
            var res = RestApiHelper.Instance.GetWifiStatistics(token);
            // The whole data object of the response is returned as the statistics.
            return ProcessResponce(token, res, () =>
            {
                if (res != null && res.isSuccess)
                    return res.data;
                return null;
            });
        }

        #endregion

        #region Multiroom chat

        public bool AddChat(string Id, string name, string token)
        {
            // Creates a chat with the caller-chosen Id and name; true only on an unexpired
            // success.
            var res = RestApiHelper.Instance.AddChat(Id, name, token);
            return ProcessResponce(token, res, () =>
            {
                if (res != null && res.isSuccess)
                    return true;

                return false;
            });
        }

        public bool AddParticipant(string Id, string[] phones, string token)
        {
            // All phones are sent in one request, so the result is a single true or false for the
            // whole batch.
            var res = RestApiHelper.Instance.AddParticipant(Id, phones, token);
            return ProcessResponce(token, res, () =>
            {
                if (res != null && res.isSuccess)
                    return true;
                return false;
            });
        }

        public bool DeleteParticipant(string Id, string phone, string token)
        {
            // Removes one phone per call; same result contract as AddParticipant.
            var res = RestApiHelper.Instance.DeleteParticipant(Id, phone, token);
            return ProcessResponce(token, res, () =>
            {
                if (res != null && res.isSuccess)
                    return true;
                return false;
            });
        }

        public ChatParticipants GetChatsParticipants(string Id, string phone, string token)
        {
            var res = RestApiHelper.Instance.GetChatsParticipants(Id, token);
            // Returns the response object itself on success rather than unpacking its data; null
            // otherwise.
            return ProcessResponce(token, res, () => res);
        }

        public bool ChangeChatName(string Id, string name, string token)
        {
            var res = RestApiHelper.Instance.ChangeChatName(Id, name, token);
            return ProcessResponce(token, res, () =>
            {
                if (res != null && res.isSuccess)
                    return true;
                return false;
            });
        }

        public string GetChatName(string Id, string token)
        {
            var res = RestApiHelper.Instance.GetChatName(Id, token);
            // Null is returned when the call fails or the response carries no data.
            return ProcessResponce(token, res, () =>
            {
                if (res != null && res.data != null && res.isSuccess)
                    return res.data.name;

                return null;
            });
        }

        public List<GroupChat> GetMyGroupChats(string token, string appVersion)
        {
            var res = RestApiHelper.Instance.GetMyGroupChats(token, appVersion);
            return ProcessResponce(token, res, () =>
            {
                // Sends the app version with the token and returns the chat list on success; null
                // otherwise.
                if (res != null && res.data != null && res.isSuccess)
                    return res.data.chats;
                if (res != null && res.isTokenExpired)
                    Exit(token);

                return null;
            });
        }

        #endregion

        #region emoticons
        /// <summary>
        /// Async version of AddEmoticon.
        /// </summary>
        public async Task<string> AddEmoticonAsync(byte[] image, string token)
        {
            var response = await RestApiHelper.Instance.AddEmoticonAsync(image, token);
            // The emoticon path on success; null for a null, failed or expired response.
            return ProcessResponce(token, response, () => response.isSuccess ? response.data.emoticonPath : null);
        }
        /// <summary>
        /// use AddEmoticonAsync instead
        /// </summary>
        [Obsolete("use AddEmoticonAsync instead")]
        public string AddEmoticon(byte[] image, string token)
        {
            var res = RestApiHelper.Instance.AddEmoticon(image, token);
            // Blocking form of AddEmoticonAsync with the same null-on-failure result.
            return ProcessResponce(token, res, () =>
            {
                if (res != null && res.data != null && res.isSuccess)
                    return res.data.emoticonPath;
                return null;
            });
        }
        #endregion

        public bool DeleteEmoticon(string path, string token)
        {
            // The path passed in identifies the emoticon on the server; true only on an unexpired
            // success.
            var res = RestApiHelper.Instance.DeleteEmoticon(path, token);
            return ProcessResponce(token, res, () =>
            {
                if (res != null && res.isSuccess)
                    return true;
                return false;
            });
        }

        public string[] ListEmoticons(string token)
        {
            var res = RestApiHelper.Instance.ListEmoticons(token);
            // Returns the stored emoticon paths; null when the response carries no data.
            return ProcessResponce(token, res, () =>
            {
                if (res != null && res.data != null && res.isSuccess)
                    return res.data.emoticonPathes;
                return null;
            });
        }

        public bool ManualHubRegister(string gcmId, string token, string deviceInfo, string appVersion)
        {
            // On success the push expiry date, if the server sent one, is stored in the cache; the
            // result does not depend on that date.
            var res = RestApiHelper.Instance.ManualHubRegister(gcmId, token, deviceInfo, appVersion);

            return ProcessResponce(token, res, () =>
            {
                if (res != null && res.isSuccess)
                {
                    if (res.data != null && res.data.expirationDate != null)
                    { 
                        // DateTime.Parse uses the current culture and throws FormatException on
                        // text it cannot read; ToUniversalTime treats an unspecified kind as local
                        // time before converting.
                        _cacheUtils.UpdateGemPushEndDate(DateTime.Parse(res.data.expirationDate).ToUniversalTime());
                    }
                    return true;
                }
                return false;
            });
        }

        public bool CreateOrUpdateRegistration(string pnsId, string registrationId, string token, string platform, string locale)
        {
            // Success needs a registration id in the response: the expiry date is stored first
            // whenever it is present, so the call can return false and still update the cached
            // expiry.
            var res = RestApiHelper.Instance.CreateOrUpdateRegistration(pnsId, registrationId, token, platform, locale);
            return ProcessResponce(token, res, () =>
            {
                if (res != null && res.isSuccess && res.data != null)
                {
                    if (res.data.expirationDate != null)
                    {
                        _cacheUtils.UpdateGemPushEndDate(DateTime.Parse(res.data.expirationDate).ToUniversalTime());
                    }
                    if (res.data.registrationId != null)
                    {
                        // The registration id from the server replaces the cached one; true is
                        // returned only on this path.
                        _cacheUtils.GemPushAzureRegistrationId = res.data.registrationId;
                        return true;
                    }
                    return false;
                }
                return false;
            });
        }

        public bool DeleteByGcmId(string gcmId)
        {
            // Sends no token, so there is no expiry check and Exit is never called; the result is
            // true only for a non-null, successful response.
            var res = RestApiHelper.Instance.DeleteByGcmId(gcmId);
            return res != null && res.isSuccess;
        }

        public AllStickersPacksResponce GetAllStickersPacks(string token)
        {
            // Returns the whole response on success and null otherwise, leaving unpacking of the
            // sticker packs to the caller.
            var res = RestApiHelper.Instance.GetAllStickersPacks(token);
            return ProcessResponce(token, res, () =>
            {
                return res;
            });
        }

        #region Exit

        /// <summary>
        /// Called by ProcessResponce with the token of the request whose response reported expiry.
        /// </summary>
        public abstract void Exit(string token);
        /// <summary>
        /// Called after a successful contact sync, once every returned profile has been cached and
        /// before the roster update.
        /// </summary>
        public abstract void ShowContactsWereUpdated();
        /// <summary>
        /// Called only by RefreshProfile, after the refreshed profile is cached.
        /// </summary>
        public abstract void ShowProfileWasUpdated();
        public abstract bool PingService();

        #endregion
    }
}
