/*
 * Keeps in-memory caches of chat histories, device contacts, app users ("gem" contacts) and
 * pending profile and file requests, mirroring most writes to DBManager._repository. After history
 * changes it calls the abstract UpdateChatHistoryListUI hook. Initialize must run first, because
 * every list stays null until then. Outgoing messages are tracked by Jabber id. AddMessage
 * registers a message and UpdateMessage changes its status. A status that arrives before its
 * message is parked in the report list, and AddMessage then applies IsSent. Platform subclasses
 * supply the settings properties, device contact loading and message text rendering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gem.Core.Interfaces;
using Gem.Jabber;
using Gem.Rest;
using Gem.SQLite.BL;
using Gem.SQLite.BL.Enums;
using Gem.SQLite.BL.Interfaces;
using Gem.SQLite.BL.Managers;

namespace Gem.Core
{
	public abstract class CacheUtils 
	{
		/// <summary>
		/// Kept newest-first by ModifyDateTime after message inserts. Lookups match on Receiver and
		/// return the first hit.
		/// </summary>
		protected ThreadSafeList<History> _chatHistoryList;
		protected ThreadSafeList<Contact> _contactList;
		protected ThreadSafeList<Contact> _gemList;
		protected ThreadSafeList<string> _gemProfileRequestList;
		protected ThreadSafeList<string> _fileRequestList;
		protected ThreadSafeList<string> _fileDownloadedList;
		/// <summary>
		/// Each entry holds the Jabber id, the chat owner whose table stores the message, and the
		/// message itself.
		/// </summary>
		private ThreadSafeList<Tuple<string, string, Message>> _sendingMessageList;
		/// <summary>
		/// Jabber ids whose status arrived while no matching entry existed in _sendingMessageList.
		/// </summary>
		private ThreadSafeList<string> _messagesReportList;
		/// <summary>
		/// Single optional callback told about every status change made by UpdateMessage.
		/// </summary>
		private Action<Message, MessageStatus> UpdateChatMessage;

		private object contactLocker;
		private object gemLocker;
		private object historyLocker;

		/// <summary>
		/// Creates fresh empty lists and lockers, so calling it again drops everything cached so
		/// far.
		/// </summary>
		public virtual void Initialize()
		{
			_chatHistoryList = new ThreadSafeList<History>();
			_contactList = new ThreadSafeList<Contact>();
			_gemList = new ThreadSafeList<Contact>();
			_gemProfileRequestList = new ThreadSafeList<string>();
			_fileRequestList = new ThreadSafeList<string>();
			_fileDownloadedList = new ThreadSafeList<string>();
			_sendingMessageList = new ThreadSafeList<Tuple<string, string, Message>>();
			_messagesReportList = new ThreadSafeList<string>();

			contactLocker = new object();
			gemLocker = new object();
			historyLocker = new object();
		}

		/// <summary>
		/// Leaves the sending and report lists untouched; CleanSendingMessageList clears those
		/// separately.
		/// </summary>
		public void CleanCache()
		{
			_chatHistoryList.Clear();
			_contactList.Clear();
			_gemList.Clear();
			_gemProfileRequestList.Clear();
			_fileRequestList.Clear();
			_fileDownloadedList.Clear();
		}

		public void CleanSendingMessageList()
		{
			_sendingMessageList.Clear();
			_messagesReportList.Clear();
		}

		/// <summary>
		/// Builds a new list on every read. Each gem user found among device contacts becomes a
		/// copy of the device record carrying the gem phone and photo URLs.
		/// </summary>
		public List<Contact> MyGemContactsFromDevice
		{
			get
			{
				var gemContacts = new List<Contact>();
				foreach (var gemContact in _gemList)
				{
					var contact = GetContactFromDevice(gemContact.Phone);
					if (contact != null)
					{
						var newContact = new Contact(contact) {Phone = gemContact.Phone, SmallPhotoUrl = gemContact.SmallPhotoUrl, LargePhotoUrl = gemContact.LargePhotoUrl};
						gemContacts.Add(newContact);
					}
				}

				// The current user's own gem record is added even though it may have no device
				// contact.
				var myGemContact = GetGemUser(UserName);
				if (myGemContact != null)
				{
					gemContacts.Add(myGemContact);
				}

				// Sorting by Nickname before grouping by Phone means a duplicate phone keeps the
				// alphabetically first nickname, e.g. "Ann" wins over "Bob".
				gemContacts = gemContacts.OrderBy(x => x.Nickname).GroupBy(x => x.Phone).Select(x => x.First()).ToList();
				return gemContacts.ToList();
			}
		}

		public void SetChatMessageAction(Action<Message, MessageStatus> work)
		{
			this.UpdateChatMessage = work;
		}

		public void CleanChatMessageAction()
		{
			this.UpdateChatMessage = null;
		}

		public void AddMessageReport(string id)
		{
			_messagesReportList.Add(id);
		}

		public List<Tuple<string, ChatType>> GetChatNamesAndTypes()
		{
			return
				_chatHistoryList.Select(x => new Tuple<string, ChatType>(x.Receiver, x.Type))
				                .ToList();
		}

		public bool CheckChatHistory(string phone)
		{
			return _chatHistoryList.Any(x => x.Receiver == phone);
		}

		public History GetChatHistoryByReceiver(string receiver)
		{
			return
				_chatHistoryList.FirstOrDefault(x => x.Receiver == receiver);
		}

		public List<History> GetChatHistoryList()
		{
			return
				_chatHistoryList.ToList();
		}

		/// <summary>
		/// Keys are group chat receivers and values their ModifyDateTime. A receiver seen twice
		/// keeps its first value, because the second Add throws and the catch ignores it.
		/// </summary>
		public Dictionary<string, DateTime> GetGroupChatList()
		{
			var result = new Dictionary<string, DateTime>();
			var list = _chatHistoryList.Where(x => x.Type == ChatType.Groupchat);
			foreach (var history in list)
			{
				try
				{
					result.Add(history.Receiver, history.ModifyDateTime);
				}
				catch
				{
				}
			}
			return result;
		}

		/// <summary>
		/// Appends to whatever is already cached, so calling this twice without CleanCache
		/// duplicates entries.
		/// </summary>
		public void LoadChatHistoryList()
		{
			var list = DBManager._repository.GetChatHistoryTable().OrderByDescending(x => x.ModifyDateTime);
			foreach (var history in list)
			{
				_chatHistoryList.Add(history);
			}
		}

		public History GetHistoryListItem(string receiver)
		{
			if (_chatHistoryList != null)
				return _chatHistoryList.FirstOrDefault(x => x.Receiver == receiver);
			return null;
		}

		/// <summary>
		/// Keeps the current ModifyDateTime; null mute and -1 background tell UpdateHistory to
		/// leave those fields alone.
		/// </summary>
		public void RefreshChatName(string owner, string text, string participants)
		{
			var history = _chatHistoryList.FirstOrDefault(x => x.Receiver == owner);
			if (history != null)
			{
				history.DisplayName = text;
				UpdateHistory(owner, text, participants, history.ModifyDateTime, null, -1);
			}
		}

		public void UpdateHistory(History history)
		{
			UpdateHistory(history.ReceiverName, history.DisplayName, history.Participants, history.ModifyDateTime, (bool?)history.IsMutChat, history.BackgroundId);
		}
		
		/// <summary>
		/// Does nothing if no cached history has this receiver. An empty name or participant
		/// string, a null isMute or a backgroundId of -1 keeps the current value, but date is
		/// always written.
		/// </summary>
		public void UpdateHistory(string receiverName, string newName, string participants, DateTime date, bool? isMute, int backgroundId)
		{
			var historyItem = _chatHistoryList.FirstOrDefault(x => x.Receiver == receiverName);
			if (historyItem != null)
			{
				if(!string.IsNullOrEmpty(newName))
					historyItem.DisplayName = newName;

				if(!string.IsNullOrEmpty(participants))
					historyItem.Participants = participants;

				historyItem.ModifyDateTime = date;
					if(isMute != null)
					historyItem.IsMutChat = isMute.Value;

				if (backgroundId != -1)
					historyItem.BackgroundId = backgroundId;

				DBManager._repository.UpdateHistoryItem(historyItem);
				UpdateChatHistoryListUI();
			}
		}

		/// <summary>
		/// The database row is deleted before the cached item is removed and the UI refreshed.
		/// </summary>
		public void DeleteHistory(string receiver)
		{
			var historyItem = _chatHistoryList.FirstOrDefault(x => x.Receiver == receiver);
			if (historyItem != null)
			{
				DBManager._repository.DeleteChat(historyItem);
				_chatHistoryList.Remove(historyItem);
				UpdateChatHistoryListUI();
			}
		}

		public void InsertOrUpdateHistoryItem(History newHistory)
		{
			if (_chatHistoryList != null && newHistory != null)
			{
				
				var historyItem = _chatHistoryList.FirstOrDefault(x => x.Receiver == newHistory.Receiver);

				if (historyItem != null)
				{				
					DBManager._repository.UpdateHistoryItem(historyItem);
				}
				else
				{
					DBManager._repository.AddChatHistory(newHistory);
					_chatHistoryList.Add(newHistory);
					UpdateChatHistoryListUI();
				}
			}
		}

		/// <summary>
		/// Owners not yet in the history list get their message table created first.
		/// </summary>
		public void InsertOrUpdateChatHistoryItem(Message message, string owner, ChatType type)
		{
			if (_chatHistoryList.All(x => x.Receiver != owner))
			{
				DBManager._repository.CreateChatTable(owner);
			}

			// Already-stored messages are ignored entirely, so repeated deliveries of one message
			// cause no duplicate notification or unseen count.
			if (!DBManager._repository.CheckMessage(message, owner))
			{
				DBManager._repository.InsertMessage(message, owner);
				// A History built here is not in the list yet; InsertOrUpdateHistoryItem below
				// stores and adds it.
				var historyItem = GetHistoryListItem(owner) ?? new History(message, message.Sender == UserName, type, string.Empty, string.Empty);
				historyItem.ModifyDateTime = DateTime.Now;

				// The notification uses the device contact's nickname when one exists, else the
				// gem user's, else none. The user's own messages raise no notification.
				var user = GetContactFromDevice(owner) ?? GetGemUser(owner);

				if (owner != UserName)
				{
					if (user != null)
					{
						NotificationUtils.Instance.CreateInfoNotification(message, owner, user.Nickname);
					}
					else
					{
						NotificationUtils.Instance.CreateInfoNotification(message, owner, null);
					}
				}

				var newText = GetMessageText(message);

				if (historyItem != null)
				{
					historyItem.LastMessageText = newText;
					historyItem.DisplayName = historyItem.DisplayName;
					// The message stamp replaces the DateTime.Now set above, so ordering follows
					// message time.
					historyItem.LastMessageDate = historyItem.ModifyDateTime = message.Stamp;
					if (!message.Seen)
						historyItem.UnseenMessageCount++;
				}
				else
				{
					historyItem.Type = historyItem.Type;
					historyItem.DisplayName = historyItem.DisplayName;
					historyItem.Receiver = historyItem.Receiver;
					historyItem.LastMessageText = newText;
					historyItem.LastMessageDate = message.Stamp;
					historyItem.ModifyDateTime = message.Stamp;
					historyItem.UnseenMessageCount = message.Seen ? 0 : 1;
					_chatHistoryList.Add(historyItem);
				}
				InsertOrUpdateHistoryItem(historyItem);
				// Sorts descending, e.g. a chat stamped 10:05 sorts ahead of one stamped 09:30.
				_chatHistoryList.Sort((a, b) => b.ModifyDateTime.CompareTo(a.ModifyDateTime));

				UpdateChatHistoryListUI();
			}
		}

		/// <summary>
		/// A second call with the same id is not added again. If a status report for the id was
		/// already parked, it is applied as IsSent.
		/// </summary>
		public void AddMessage(string jabberId, string owner, Message message)
		{
			if (_sendingMessageList != null && !CheckMessageExistingInList(jabberId))
			{
				_sendingMessageList.Add(new Tuple<string, string, Message>(jabberId, owner, message));
				message.JabberId = jabberId;
				DBManager._repository.UpdateMessage(message, owner);
			}

			if (_messagesReportList != null && _messagesReportList.Contains(jabberId))
			{
				UpdateMessage(jabberId, MessageStatus.IsSent);
			}
		}

		public bool CheckMessageExistingInList(string jabberId)
		{
			if (_sendingMessageList == null)
				return false;
			return _sendingMessageList.Any(x => x.Item1 == jabberId);
		}

		public bool CheckMessageReportExistingInList(string jabberId)
		{
			if (_messagesReportList == null)
				return false;
			return _messagesReportList.Contains(jabberId);
		}

		/// <summary>
		/// Unknown ids are parked as reports for AddMessage. Known ids get the new status, the
		/// callback runs before persisting, and only IsReceived removes the entry, so earlier
		/// statuses can still be updated later.
		/// </summary>
		public void UpdateMessage(string jabberId, MessageStatus newStatus)
		{
			var attItem = _sendingMessageList.FirstOrDefault(x => x.Item1 == jabberId);
			if (attItem != null)
			{
				attItem.Item3.JabberId = jabberId;
				attItem.Item3.Status = newStatus;
				if (UpdateChatMessage != null)
				{
					UpdateChatMessage.Invoke(attItem.Item3, newStatus);
				}
				DBManager._repository.UpdateMessage(attItem.Item3, attItem.Item2);
				if (newStatus == MessageStatus.IsReceived)
				{
					_sendingMessageList.Remove(attItem);
				}
			}
			else
			{
				AddMessageReport(jabberId);
			}
		}

		/// <summary>
		/// The database is marked seen even when no cached history matches; the cached count is
		/// then zeroed and persisted.
		/// </summary>
		public void SetAllMessageSeen(string receiverName, ChatType chatType)
		{
			DBManager._repository.SetAllMessageSeen(receiverName, chatType);

			if (_chatHistoryList != null)
			{
				var his = _chatHistoryList.FirstOrDefault(x => x.Receiver == receiverName);
				if (his != null)
				{
					his.UnseenMessageCount = 0;
					InsertOrUpdateHistoryItem(his);
					UpdateChatHistoryListUI();
				}
			}
		}

		public void AddChatHistory(History history)
		{
			if (_chatHistoryList.All(x => x.Receiver != history.Receiver))
			{
				DBManager._repository.CreateChatTable(history.Receiver);
			}
			
			InsertOrUpdateHistoryItem(history);
			UpdateChatHistoryListUI();
		}

		public void LoadContactList()
		{
			UpdateContactsFromDevice();
		}

		public List<Contact> GetContactList()
		{
			return _contactList.ToList();
		}

		/// <summary>
		/// Only the nickname is upper-cased, so name must already be upper case to match letters,
		/// e.g. "AN" matches "Anna" but "an" does not.
		/// </summary>
		public List<Contact> GetFilteredContactList(string name)
		{
			return _contactList.Where(x => !string.IsNullOrEmpty(x.Nickname) && x.Nickname.ToUpperInvariant().Contains(name)).ToList();
		}

		public Contact GetContactFromDevice(string phone)
		{
			// Substring match returning the first hit, so "12345" finds a contact stored as
			// "+4412345".
			return _contactList.FirstOrDefault(x => x.Phone.Contains(phone));
		}

		/// <summary>
		/// Returns a copy, never the cached gem record, with the device nickname when the phone is
		/// also a device contact. It is null when the phone is not a gem user.
		/// </summary>
		public Contact GetMyGemUser(string phone)
		{
			var contact = GetGemUser(phone);
			var phoneContact = GetContactFromDevice(phone);
			Contact newContact = null;
			if (contact != null)
			{
				newContact = new Contact(contact);
				if (phoneContact != null)
				{
					newContact.Nickname = phoneContact.Nickname;
				}
			}
			return newContact;
		}

		public virtual Contact GetGemUser(string phone)
		{
			// Unlike device lookups this needs an exact phone match, and it searches a snapshot
			// copy of the list.
			var contact = _gemList.ToList().FirstOrDefault(x => x.Phone == phone);
			return contact;
		}

		/// <summary>
		/// Updates the contact online status and <c>returns true</c> if updated and false otherwise.
		/// </summary>
		public bool UpdateContactOnlineStatus(string phone, bool newStatus)
		{
			// The repository is written only when the status actually changes, so repeated
			// identical updates cause no database write.
			var contact = GetGemUser(phone);
			if (contact != null && contact.IsOnline != newStatus)
			{
				contact.IsOnline = newStatus;
				DBManager._repository.UpdateUser(contact);
				return true;
			}
			return false;
		}

		public Contact GetGemUserFromPhones(string phones)
		{
			// phones is one combined string, and a gem user matches when its phone appears
			// anywhere inside it.
			return _gemList.FirstOrDefault(x => phones.Contains(x.Phone));
		}

		public List<Contact> GetGemList()
		{
			lock (gemLocker)
				return _gemList.ToList().GroupBy(x => x.Id).Select(x => x.First()).ToList();
		}

		public void AddToProfileRequestList(string phone)
		{
			_gemProfileRequestList.Add(phone);
		}

		public void RemoveFromProfileRequestList(string phone)
		{
			_gemProfileRequestList.Remove(phone);
		}

		public bool CheckProfileRequestList(string phone)
		{
			return _gemProfileRequestList.Contains(phone);
		}

		public void AddToFileDownloadedList(string file)
		{
			_fileDownloadedList.Add(file);
		}

		public bool CheckFileDownloadedList(string file)
		{
			return _fileDownloadedList.Contains(file);
		}

		public void AddToFileRequestList(string file)
		{
			_fileRequestList.Add(file);
		}

		public bool CheckFileRequestList(string file)
		{
			return _fileRequestList.Contains(file);
		}

		public void RemoveFromFileRequestList(string file)
		{
			_fileRequestList.Remove(file);
		}

		/// <summary>
		/// Replaces any record with the same phone, carrying over its IsInBookmark flag, then saves
		/// the contact to the repository.
		/// </summary>
		public void InsertOrUpdateGemListItem(Contact contact)
		{
			var user = _gemList.FirstOrDefault(x => x.Phone == contact.Phone);

			if (user != null)
			{
				_gemList.Remove(user);
				contact.IsInBookmark = user.IsInBookmark;
			}
			_gemList.Add(contact);

			DBManager._repository.AddUser(contact);
		}

		/// <summary>
		/// input is a ';'-separated phone list, matched against gem contacts whose phone field
		/// shares any exact phone. Nicknames are joined with ';'; a 60-character result becomes its
		/// first 50 characters plus "...". Returns null when none match.
		/// </summary>
		public string GetGroupChatUsers(string input)
		{
			var phones = input.Split(';').Distinct().ToList();
			var users = MyGemContactsFromDevice.Where(x => HasPhone(x.Phone, phones)).Select(x => x.Nickname);
			if (users != null && users.Any())
			{
				string listNames = string.Join(";", users);
				if (listNames.Length > 50)
				{
					return listNames.Substring(0, 50) + "...";
				}
				return listNames;
			}
			return null;
		}

		public bool HasPhone(string phones, List<string> phoneList)
		{
			// Both sides are ';'-separated, and a match needs an identical token, not a substring.
			var phonesList = phones.Split(';').ToList();
			return phoneList.ToList().Intersect(phonesList).Any();
		}

		/// <summary>
		/// Refreshes the last message text from the first row of GetChatHistory(owner, 0, 1). With
		/// no row, a seen placeholder is used, so the unseen count does not grow.
		/// </summary>
		public void UpdateLastChatMessage(string owner)
		{
			var history = GetHistoryListItem(owner);
			if (history != null)
			{
				var msg = DBManager._repository.GetChatHistory(owner, 0, 1).FirstOrDefault();
				var text = GetMessageText(msg);
				if (msg == null)
				{
					msg = new Message();
					msg.Stamp = DateTime.Now;
					msg.Text = string.Empty;
					msg.Seen = true;

				}
				history.LastMessageText = text;
				history.DisplayName = history.DisplayName;
				if (!msg.Seen)
					history.UnseenMessageCount++;
				InsertOrUpdateHistoryItem(history);
				// Re-sorted newest first, although ModifyDateTime itself is not changed here.
				_chatHistoryList.Sort((a, b) => b.ModifyDateTime.CompareTo(a.ModifyDateTime));
				UpdateChatHistoryListUI();
			}
		}

		public string JabberUserName
		{
			// Appends Constants.JabberPrefix to UserName.
			get { return UserName + Constants.JabberPrefix; }
		}

		/// <summary>
		/// Stream resumption id, last handled stanza and received count are settings the platform
		/// subclass persists.
		/// </summary>
		public abstract string XmppStreamResumptionId { get;  set; }

		public abstract string XmppLastHandledStanza { get; set; }

		public abstract int XmppReceivedStanzaCount { get; set; }

		public abstract bool FirstLaunch { get; set; }

		public abstract string Token { get; set; }

		public abstract string UserName { get; set; }

		public abstract string DeviceName { get; }

		public abstract string DeviceUniqueId { get; }

		public abstract string AppVersion { get; }

		public abstract bool IsOnline { get; }

		public abstract string ReferalInvitationText { get; set; }

		public abstract bool CodeSended { get; set; }

		public abstract string CodeSendedTime { get; set; }

		public abstract string GuidString { get; set; }

		public abstract string CodeHash { get; set; }

		public abstract string CountryCode { get; set; }

		public abstract bool JabberRegistered { get; set; }

		public abstract string GemSuccessedEntry { get; }

		public abstract bool OnlyValidationOfAccount { get; set; }

		public abstract AllStickersPacks StickerPacks { get; set; }

		public abstract string GemPushGcmRegistrationId { get; set; }

		public abstract string GemPushAzureRegistrationId { get; set; }

		public abstract void CleanPreference();

		public abstract DateTime GetGemPushEndDate();

		public abstract void UpdateGemPushEndDate(DateTime date);

		/// <summary>
		/// Called after each history change here, including inside loops of other calls, so it may
		/// run several times per operation.
		/// </summary>
		public abstract void UpdateChatHistoryListUI();

		public abstract void UpdateContactsFromDevice();

		public abstract int GetCachedContactListCount();

		public abstract void UpdateContactListCount(int value);

		public abstract void LoadGemList();

		public abstract void UpdateGemSuccessedEntry(string phone);

		public abstract void GetDownloadedFileList();

		/// <summary>
		/// Supplies the preview text stored as LastMessageText; UpdateLastChatMessage may pass
		/// null.
		/// </summary>
		public abstract string GetMessageText(Message message);
	}
}
