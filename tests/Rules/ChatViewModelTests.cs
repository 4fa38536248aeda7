/*
 * Tests how ChatViewModel handles an arriving chat item. It either adds the item to the open
 * conversation or moves the sender's contact to the top and marks it. It forwards the service's
 * event only through the UI dispatcher. The fakes capture the handler the view model registers on
 * the chat service and queue dispatched actions instead of running them, so a test decides when UI
 * work runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.Models;
using Common.Services;
using Common.Services.Interfaces;
using Common.ViewModel;
using Tests.Fakes;
using Xunit;

namespace Tests.Rules
{
    public class ChatViewModelTests
    {
        private readonly List<Action> _uiQueue = new List<Action>();
        /// <summary>
        /// Set when the view model subscribes to the chat service's NewChatItemArrived, so a test
        /// can raise that event itself.
        /// </summary>
        private Action<ChatItem, string> _serviceArrived;
        private readonly ChatViewModel _vm;

        public ChatViewModelTests()
        {
            var storage = new MemoryStorage();
            storage.Set("username", "me@example.com");
            var chatService = Fake<IChatService>.Of(new Dictionary<string, Func<object[], object>>
            {
                { "add_NewChatItemArrived", args => _serviceArrived = (Action<ChatItem, string>)args[0] },
                { "GetLocalChatItemsAsync", args => Task.FromResult<IList<ChatListItem>>(new List<ChatListItem>()) },
                { "GetContactByIdAsync", args => Task.FromResult(Contact((int)args[1])) }
            });
            var timestamp = Fake<ITimestamp>.Of(new Dictionary<string, Func<object[], object>>
            {
                { "UpdateTimestamp", args => ((ChatListItem)args[0]).Timestamp = "ts" }
            });
            // Dispatched actions are stored and not run, which lets a test check the state before
            // and after the UI work.
            var dispatcher = Fake<IDispatcherHelper>.Of(new Dictionary<string, Func<object[], object>>
            {
                { "CheckBeginInvokeOnUI", args => { _uiQueue.Add((Action)args[0]); return null; } }
            });
            _vm = new ChatViewModel(chatService, new AccountService(null, storage), Fake<IProfileService>.Of(new Dictionary<string, Func<object[], object>>()),
                null, timestamp, dispatcher);
            foreach (var id in new[] { 1, 2, 3 })
            {
                _vm.Contacts.Add(Contact(id));
            }
        }

        private static ContactListItem Contact(int id)
        {
            return new ContactListItem(new Contact { Id = id, Email = id + "@example.com", Name = "C" + id });
        }

        [Fact]
        public async Task ArrivedItemJoinsTheOpenConversationOrMarksItsContact()
        {
            await _vm.ReadChatItemsAsync(_vm.Contacts[0]);
            ChatListItem added = null;

            // The item belongs to the open conversation with contact 1. It is stamped by the fake
            // timestamp and passed to the callback, and contact 1 stays unmarked.
            await _vm.NewChatItemReceivedAsync(new ChatItem { Id = 7, ContactId = 1, Message = "hi" }, null, item => added = item);
            Assert.Equal("hi", _vm.ChatItems[0].Message);
            Assert.Equal("ts", _vm.ChatItems[0].Timestamp);
            Assert.Same(_vm.ChatItems[0], added);
            Assert.False(_vm.Contacts[0].HasNewMessages);

            // Contact 3's item does not join the open conversation. Contact 3 moves to the top,
            // giving 3, 1, 2, and is marked, while the callback still receives the item.
            await _vm.NewChatItemReceivedAsync(new ChatItem { Id = 8, ContactId = 3, Message = "other" }, null, item => added = item);
            Assert.Single(_vm.ChatItems);
            Assert.Equal(new[] { 3, 1, 2 }, _vm.Contacts.Select(c => c.Id));
            Assert.True(_vm.Contacts[0].HasNewMessages);
            Assert.Equal("other", added.Message);

            // A sender the view model does not list yet is fetched and put on top.
            await _vm.NewChatItemReceivedAsync(new ChatItem { Id = 9, ContactId = 9 }, null, null);
            Assert.Equal(new[] { 9, 3, 1, 2 }, _vm.Contacts.Select(c => c.Id));
            Assert.True(_vm.Contacts[0].HasNewMessages);
        }

        [Fact]
        public void ArrivalIsForwardedOnTheUiThread()
        {
            ChatItem forwarded = null;
            _vm.NewChatItemArrived += (item, path) => forwarded = item;
            _serviceArrived(new ChatItem { Id = 5 }, null);
            // Nothing is forwarded until the single queued UI action is run.
            Assert.Null(forwarded);
            _uiQueue.Single()();
            Assert.Equal(5, forwarded.Id);
        }
    }
}
