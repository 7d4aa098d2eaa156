/*
 * Connects a JabberWrapper to the local cache, the REST client and UI refresh hooks that
 * subclasses implement. The constructor attaches stream-management handlers that keep the
 * resumption id and stanza counters in the cache. Initialize attaches the message, presence,
 * invite and connection handlers and starts a 5-second polling timer, and Logout detaches them
 * again. Incoming stanzas become Message records in the cache, and ids of this client's own sends
 * are kept so that echoed group messages are skipped. After authentication or stream resumption,
 * the queue set through SetMessageQueue is cleared, unsent database messages are resent through
 * it, and group chats are rejoined.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Gem.Jabber;
using System.Timers;
using Gem.SQLite.BL.Managers;
using Gem.SQLite.BL.Enums;
using Gem.SQLite.BL;
using System.Linq;
using Gem.SQLite.BL.Utils;
using Gem.Rest;
using Jabber.Net;
using Convert = System.Convert;

namespace Gem.Core
{
    public abstract class JabberUtils
    {
        private readonly JabberWrapper _jabberWrapper;
        private readonly CacheUtils _cacheUtils;
        private readonly TextAndDateUtils _textAndDateUtils;
        private readonly RestUtils _restUtils;
        /// <summary>
        /// Filled in by JabberMessageQueue's constructor through SetMessageQueue.
        /// ResendMessagesFromDB and the authentication and resumption handlers use it without a
        /// null check.
        /// </summary>
        private JabberMessageQueue _jabberMessageQueue;
        /// <summary>
        /// Created lazily by StartConnectionPolling, then disposed and set to null by
        /// StopConnectionPolling, so a restart after Logout builds a new timer with a single
        /// Elapsed handler.
        /// </summary>
        private Timer _connectionPollingTimer;

        /// <summary>
        /// Logout does not detach the three stream-management handlers attached here, so the cached
        /// resumption values keep updating across logout and login.
        /// </summary>
        protected JabberUtils(JabberWrapper wrapper, CacheUtils cacheUtils, TextAndDateUtils textAndDateUtils, RestUtils restUtils)
		{
            this._jabberWrapper = wrapper;
            _jabberWrapper.OnStreamManagementEnabled += this.OnStreamManagementEnabled;
            _jabberWrapper.OnLastHandledStanza += this.OnLastHandledStanza;
            _jabberWrapper.OnReceivedStanzaAcknowledged += this.OnReceivedStanzaAcknowledged;
            this._cacheUtils = cacheUtils;
            this._textAndDateUtils = textAndDateUtils;
            this._restUtils = restUtils;
        }

        /// <summary>
        /// Each call adds every handler once more. A second call without Logout in between makes
        /// each event run its handler twice.
        /// </summary>
        protected virtual void Initialize()
        {
            this._jabberWrapper.MessageReceived += MessageReceiveChanged;
            this._jabberWrapper.Authenticated += AuthentificateChanged;
            this._jabberWrapper.StreamResumptionFinished += ResumptionFinished;
            this._jabberWrapper.Disconnected += DisconnectChanged;
            this._jabberWrapper.Error += ErrorChanged;
            this._jabberWrapper.PresenceReceived += PresenceChanged;
            this._jabberWrapper.GroupChatInviteReceived += InviteChanged;
            this._jabberWrapper.MessageSent += MessageSent;
            this._jabberWrapper.MessageDelivered += MessageDelivered;

            this.StartConnectionPolling();
        }

        public void SetMessageQueue(JabberMessageQueue jabberMessageQueue)
        {
            _jabberMessageQueue = jabberMessageQueue;
        }

        /// <summary>
        /// Used as the chat name when the server or REST call gives none. It is empty unless a
        /// subclass overrides it.
        /// </summary>
        protected virtual string DefaultGroupChatName
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// These hooks are called from Task.Run bodies as well as from wrapper event handlers, so
        /// an implementation cannot assume it runs on a UI thread.
        /// </summary>
        protected abstract void RefreshChatHistory();

        protected abstract void RefreshChatHistoryListUI();

        protected abstract void RefreshAllListUI();

        protected abstract void RefreshCOntactListUI();

        /// <summary>
        /// Empty hooks for subclasses. Initialize attaches them and Logout detaches them, like the
        /// other handlers.
        /// </summary>
        protected virtual void ErrorChanged(object sender, ErrorEventArgs data)
        {
        }

        protected virtual void DisconnectChanged(object sender, EventArgs data)
        {
        }


        /// <summary>
        /// Detaches every handler that Initialize attached, so a later Initialize attaches each
        /// once again.
        /// </summary>
        public virtual void Logout()
        {
            StopConnectionPolling();
            this._jabberWrapper.MessageReceived -= MessageReceiveChanged;
            this._jabberWrapper.Authenticated -= AuthentificateChanged;
            this._jabberWrapper.StreamResumptionFinished -= ResumptionFinished;
            this._jabberWrapper.Disconnected -= DisconnectChanged;
            this._jabberWrapper.Error -= ErrorChanged;
            this._jabberWrapper.PresenceReceived -= PresenceChanged;
            this._jabberWrapper.GroupChatInviteReceived -= InviteChanged;
            this._jabberWrapper.MessageSent -= MessageSent;
            this._jabberWrapper.MessageDelivered -= MessageDelivered;
            // Polling stops before the connection closes; otherwise the next tick would see a
            // stream that is not ready and could call Reconnect.
            this._jabberWrapper.CloseConnectionLogin();
            this._cacheUtils.CleanSendingMessageList();
        }


        /// <summary>
        /// When a timer already exists, this call only restarts it, so the Elapsed handler is
        /// attached once per timer. Every 5000 ms a tick calls Reconnect if the stream state is not
        /// STREAM_READY. With a ready stream, it rejoins group chats from cached times and sends a
        /// ping.
        /// </summary>
        protected void StartConnectionPolling()
        {
            if (_connectionPollingTimer == null)
            {
                _connectionPollingTimer = new Timer();
                _connectionPollingTimer.Interval = 5000;
                _connectionPollingTimer.Elapsed += async (sender, e) =>
                {
                    System.Console.WriteLine(@"[XMPP STATE = {0}]", this._jabberWrapper.StreamState);

                    if (this._jabberWrapper.StreamState != global::Jabber.Net.StreamState.STREAM_READY)
                    {
                        this.Reconnect();
                    }
                    else
                    {
                        // With refresh false there is no REST call; chats are rejoined from the
                        // cached dictionary, which is why this can run on every ready tick.
                        this.RefreshAndReconnectGC(refresh: false);
                        this._jabberWrapper.SendPing();
                    }
                };
            }
            _connectionPollingTimer.Start();
        }

        protected void StopConnectionPolling()
        {
            if (_connectionPollingTimer != null)
            {
                _connectionPollingTimer.Stop();
                _connectionPollingTimer.Dispose();
                _connectionPollingTimer = null;
            }
        }

        /// <summary>
        /// Ids of messages this client sent. Group chats echo the sender's own messages back, and
        /// this list lets MessageReceiveChanged skip them. It only grows, and it is locked because
        /// it is written from task continuations.
        /// </summary>
        private List<string> sentIds = new List<string>();

        public void AddSentId(string id)
        {
            lock (sentIds)
                sentIds.Add(id);
        }

        public bool CheckSentId(string id)
        {
            lock (sentIds)
                return sentIds.Contains(id);
        }


        /// <summary>
        /// GetNotSentMessages yields, for each chat, its name (Item1), its ChatType (Item2) and its
        /// messages (Item3). Each message is queued again with its stored JabberId. Single chats go
        /// through SendMessage, and group chats go through SendGroupMessage with the user name as
        /// phone.
        /// </summary>
        public void ResendMessagesFromDB()
        {
            var list = DBManager._repository.GetNotSentMessages(_cacheUtils.GetChatNamesAndTypes());
            foreach (var item in list)
            {
                foreach (var itemMessage in item.Item3)
                {
                    if (item.Item2 == ChatType.Single)
                    {
                        _jabberMessageQueue.SendMessage(item.Item1, itemMessage.Text, itemMessage.JabberId)
                            .ContinueWith(s =>
                    {
                        // Runs on a thread-pool thread once the queue has sent the message. It
                        // stores the message under the returned id and records that id, so
                        // MessageReceiveChanged ignores the group-chat echo.
                        _cacheUtils.AddMessage(s.Result, item.Item1,
                        itemMessage);
                        AddSentId(s.Result);
                    });
                    }
                    else
                    {
                        _jabberMessageQueue.SendGroupMessage(item.Item1, _cacheUtils.UserName, itemMessage.Text, itemMessage.JabberId).ContinueWith(s =>
                        {
                            _cacheUtils.AddMessage(s.Result, item.Item1,
                         itemMessage);
                            AddSentId(s.Result);
                        });
                    }
                }
            }
        }



        /// <summary>
        /// Dispatches on the stanza type string. Live messages and history messages are stored the
        /// same way. Exceptions are written to the console and go no further, so that one bad
        /// stanza cannot break the receive event.
        /// </summary>
        public void MessageReceiveChanged(object sender, ReceiveMesageEventArgs data)
        {
            try
            {
                // All four message branches build the same Message: an empty Owner becomes
                // Constants.Spam, the status is JustRead, and Seen is set when
                // NotificationUtils.Instance.Sender equals the raw Owner or GroupChat. A message
                // with null Text is not stored, but the history refresh still runs.
                if (data.Type == Constants.chat)
                {
                    var owner = data.Owner;
                    if (string.IsNullOrEmpty(data.Owner))
                    {
                        owner = Constants.Spam;
                    }

                    var message = new Message
                    {
                        JabberId = data.Id,
                        Receiver = _cacheUtils.UserName,
                        Sender = owner,
                        Stamp = data.Stamp,
                        Text = data.Text,
                        Status = MessageStatus.JustRead,
                    };

                    if (NotificationUtils.Instance.Sender == data.Owner || NotificationUtils.Instance.Sender == data.GroupChat)
                    {
                        message.Seen = true;
                    }

                    // Single-chat messages are filed under the owner, so a message with no owner
                    // lands in the Constants.Spam chat.
                    if (data.Text != null)
                        _cacheUtils.InsertOrUpdateChatHistoryItem(message, owner, ChatType.Single);

                    this.RefreshChatHistory();
                }

                if (data.Type == Constants.chathistory)
                {
                    var owner = data.Owner;

                    if (string.IsNullOrEmpty(data.Owner))
                    {
                        owner = Constants.Spam;
                    }

                    var message = new Message
                    {
                        JabberId = data.Id,
                        Receiver = _cacheUtils.UserName,
                        Sender = owner,
                        Stamp = data.Stamp,
                        Text = data.Text,
                        Status = MessageStatus.JustRead,
                    };

                    if (NotificationUtils.Instance.Sender == data.Owner || NotificationUtils.Instance.Sender == data.GroupChat)
                    {
                        message.Seen = true;
                    }

                    if (data.Text != null)
                        _cacheUtils.InsertOrUpdateChatHistoryItem(message, owner, ChatType.Single);

                    this.RefreshChatHistory();
                }

                if (data.Type == Constants.groupchat)
                {
                    // Only the live groupchat branch filters. It skips ids in sentIds and ids that
                    // CheckMessageReportExistingInList finds, so the server's echo of this
                    // client's own message is not stored a second time.
                    if (!CheckSentId(data.Id) 
                        && !_cacheUtils.CheckMessageReportExistingInList(data.Id))
                    {
                        var owner = data.Owner;
                        if (string.IsNullOrEmpty(data.Owner))
                        {
                            owner = Constants.Spam;
                        }

                        var message = new Message
                        {
                            JabberId = data.Id,
                            Receiver = _cacheUtils.UserName,
                            Sender = owner,
                            Stamp = data.Stamp,
                            Text = data.Text,
                            Status = MessageStatus.JustRead,
                        };

                        if (NotificationUtils.Instance.Sender == data.Owner 
                            || NotificationUtils.Instance.Sender == data.GroupChat)
                        {
                            message.Seen = true;
                        }

                        // Group messages are filed under data.GroupChat, not under the owner.
                        if (data.Text != null)
                            _cacheUtils.InsertOrUpdateChatHistoryItem(message, data.GroupChat, ChatType.Group);

                        this.RefreshChatHistory();
                    }
                }

                // Unlike the live branch, this branch does not check history stanzas against
                // sentIds, so this client's own messages from history are stored too.
                if (data.Type == Constants.groupchathistory)
                {
                    var owner = data.Owner;

                    if (string.IsNullOrEmpty(data.Owner))
                    {
                        owner = Constants.Spam;
                    }

                    var message = new Message
                    {
                        JabberId = data.Id,
                        Receiver = _cacheUtils.UserName,
                        Sender = owner,
                        Stamp = data.Stamp,
                        Text = data.Text,
                        Status = MessageStatus.JustRead,
                    };

                    if (NotificationUtils.Instance.Sender == data.Owner || NotificationUtils.Instance.Sender == data.GroupChat)
                    {
                        message.Seen = true;
                    }

                    if (data.Text != null)
                        _cacheUtils.InsertOrUpdateChatHistoryItem(message, data.GroupChat, ChatType.Group);

                    this.RefreshChatHistory();
                }

                if (data.Type == Constants.subject)
                {
                    // data.Text is taken as the new name of data.GroupChat.
                    _cacheUtils.RefreshChatName(data.GroupChat, data.Text);
                    this.RefreshChatHistoryListUI();
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);
            }
        }

        public void PresenceChanged(object sender, PresenceEventArgs data)
        {
            // The UI refreshes only when UpdateContactOnlineStatus returns true.
            if (_cacheUtils.UpdateContactOnlineStatus(data.Phone, data.IsOnline))
            {
                this.RefreshAllListUI();
            }
        }

        public void ResumptionFinished(object sender, EventArgs data)
        {
            RefreshAndReconnectGC(refresh: false);
            // Clearing before the resend leaves the queue holding only what the database lists as
            // not sent.
            _jabberMessageQueue.CleanQueue();
            ResendMessagesFromDB();
        }

        /// <summary>
        /// Returns at once, and the work runs on the thread pool. The group-chat refresh makes a
        /// REST call and joins each chat. The continuation runs whether that step succeeds or
        /// throws, because ContinueWith is given no options.
        /// </summary>
        public void AuthentificateChanged(object sender, AuthentificateEventArgs data)
        {
            Task.Run(() =>
            {
                this.RefreshAndReconnectGC(refresh: true);
            })
                .ContinueWith((task) =>
                {
                    Task.Run(async () =>
                    {
                        _jabberMessageQueue.CleanQueue();
                        ResendMessagesFromDB();
                        _cacheUtils.UpdateContactsFromDevice();

                        // The profile is fetched only when no GemUser is cached for the user name.
                        if (_cacheUtils.GetGemUser(_cacheUtils.UserName) == null)
                            _restUtils.RefreshProfile(_cacheUtils.UserName, _cacheUtils.Token);

                        // Contacts sync when the contact list count differs from the cached count,
                        // or when the cached count is zero. For example, 40 contacts against 38
                        // cached triggers a sync, and so does 0 against 0.
                        if ((_cacheUtils.GetContactList().Count !=
                            _cacheUtils.GetCachedContactListCount()) ||
                            (_cacheUtils.GetCachedContactListCount() == 0))
                        {
                            try
                            {
                                _restUtils.SyncContacts();
                                this.RefreshCOntactListUI();
                            }
                            catch(Exception e)
                            {
                                System.Console.WriteLine(e);
                            }                            
                        }
                    });
                });
        }

        /// <summary>
        /// When refresh is true, the server group list is joined and re-cached. Otherwise the
        /// cached dictionary, which maps each chat id to its last-message time, is rejoined from
        /// those times.
        /// </summary>
        public void RefreshAndReconnectGC(bool refresh)
        {
            // Maps each cached group chat id to its last-message time, with DateTime.MinValue when
            // no time is known.
            var dict = _cacheUtils.GetGroupChatList();
            List<GroupChat> myGroupChatsResponse = new List<GroupChat>();
            if (refresh)
            {
                // A null response joins nothing, and in that case the cached dictionary is not
                // used either.
                myGroupChatsResponse = _restUtils.GetMyGroupChats(_cacheUtils.Token, _cacheUtils.AppVersion);

                if (myGroupChatsResponse != null)
                {
                    foreach (var item in myGroupChatsResponse)
                    {
                        var date = DateTime.Now;

                        // A known time is shifted back by GetGMT() hours and forward 10 seconds: a
                        // cached 12:00:00 with GetGMT() of 3 gives 09:00:10. A chat with no cached
                        // time starts from its createdAt, parsed and converted to UTC.
                        if (dict.ContainsKey(item.id) && dict[item.id] != DateTime.MinValue)
                        {
                            date = dict[item.id].AddHours(-this._textAndDateUtils.GetGMT()).AddSeconds(10);
                        }
                        else
                        {
                            date = DateTime.Parse(item.createdAt).ToUniversalTime();
                        }

                        _jabberWrapper.ConnectToChat(item.id, _cacheUtils.UserName, date);

                        // Participant phones are joined with ';', so phones A and B give "A;B".
                        var participantString =
                            string.Join(";",
                                item.participants.Select(x => x.phone));

                        // Adds a History entry holding an empty-text Message addressed to the
                        // chat, named by the server or by DefaultGroupChatName.
                        _cacheUtils.AddChatHistory(new History(new Message { Text = string.Empty, Receiver = item.id }, true, ChatType.Group, item.name ?? DefaultGroupChatName, participantString));
                    }
                }
            }
            else if (dict != null)
            {
                foreach (var item in dict)
                {
                    // The cached time is shifted as in the refresh branch above; an unknown one
                    // is passed on as it is.
                    var date = item.Value == DateTime.MinValue ? item.Value : item.Value.AddHours(-this._textAndDateUtils.GetGMT()).AddSeconds(10);
                    // With a positive GetGMT(), shifting DateTime.MinValue back would fall below
                    // the DateTime range and throw ArgumentOutOfRangeException; the MinValue case
                    // avoids that.
                    _jabberWrapper.ConnectToChat(item.Key, _cacheUtils.UserName, date);
                }                
            }
        }

        public void InviteChanged(object sender, GroupChatEventArgs data)
        {
            // The chat's table is created only when no history for the group is cached yet.
            if (!this._cacheUtils.CheckChatHistory(data.GroupName))
            {
                DBManager._repository.CreateChatTable(data.GroupName);
            }

            string participants = string.Empty;
            // participants stays empty when the REST result or its data is null.
            var participantsResult = _restUtils.GetChatsParticipants(data.GroupName, _cacheUtils.UserName, _cacheUtils.Token);
            if (participantsResult != null && participantsResult.data != null)
            {
                participants = string.Join(";", participantsResult.data.participants.Select(x => x.phone));
            }

            var name = _restUtils.GetChatName(data.GroupName, _cacheUtils.Token);
            _cacheUtils.AddChatHistory(new History(new Message { Text = string.Empty, Receiver = data.GroupName }, true, ChatType.Group, name ?? this.DefaultGroupChatName, participants));
            // The join starts from now shifted back by GetGMT() hours, without the 10-second step
            // that RefreshAndReconnectGC adds to cached times.
            _jabberWrapper.ConnectToChat(data.GroupName, _cacheUtils.UserName, DateTime.Now.AddHours(-this._textAndDateUtils.GetGMT()));

            this.RefreshChatHistoryListUI();
        }

        public void Reconnect()
        {
            // Nothing happens while the cache reports offline; the polling timer tries again on
            // its next tick.
            if (_cacheUtils.IsOnline)
            {
                // The resumption id and stanza counters come from the stream-management handlers
                // at the end of this class, which keep them in the cache.
                _jabberWrapper.Reconnect(
                    _cacheUtils.UserName,
                    DBManager._repository.GetUsersPhones(),
                    _cacheUtils.DeviceName,
                    _cacheUtils.XmppStreamResumptionId,
                    _cacheUtils.XmppLastHandledStanza,
                    _cacheUtils.XmppReceivedStanzaCount);
            }
        }

        public void MessageSent(object sender, MessageSentEventArgs data)
        {
            // Sent and delivered notices only change the cached status of the message with that
            // id: sent gives JustSend, delivered gives JustRead.
            this._cacheUtils.UpdateMessage(data.Id, MessageStatus.JustSend);
        }

        public void MessageDelivered(object sender, MessageDeliveredEventArgs data)
        {
            this._cacheUtils.UpdateMessage(data.Id, MessageStatus.JustRead);
        }

        public void UpdateRoaster()
        {
            // The roster is every phone in the cache's Gem list.
            List<string> roasterList = this._cacheUtils.GetGemList().Select(x => x.Phone).ToList();
            _jabberWrapper.UpdateRoaster(roasterList);
        }
        #region xmpp stream management

        /// <summary>
        /// These handlers only copy stream-management values into the cache, where Reconnect reads
        /// them.
        /// </summary>
        private void OnStreamManagementEnabled(string streamId)
        {
            _cacheUtils.XmppStreamResumptionId = streamId;
        }

        private void OnLastHandledStanza(string lastHandledStanza)
        {
            _cacheUtils.XmppLastHandledStanza = lastHandledStanza;
        }

        private void OnReceivedStanzaAcknowledged(int receivedStanzaCount)
        {
            _cacheUtils.XmppReceivedStanzaCount = receivedStanzaCount;
        }

        #endregion

    }
}
