/*
 * Sends outgoing Jabber messages one at a time through a single background consumer. SendMessage,
 * SendGroupMessage and SendAction wrap their arguments in a task object and enqueue it under a
 * lock that also sets a ManualResetEvent. Run is started from the constructor; it waits on that
 * event, dequeues one task at a time and executes it, so sends leave in the order they were
 * queued. A task that throws is retried every second until it succeeds. The constructor registers
 * the queue with JabberUtils, which uses it to clear pending work and resend stored messages.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Gem.Jabber;
using Jabber.Net;
using Exception = System.Exception;
using System.Net.NetworkInformation;

namespace Gem.Core
{
    public class JabberMessageQueue
    {
        private readonly JabberUtils _jabberUtils;
        private readonly JabberWrapper _jabberWrapper;
        /// <summary>
        /// Signalled while the queue may hold items. It is set and reset only inside the lock on
        /// _queue, so a Set from Queue cannot be lost between Run's empty check and its Reset.
        /// </summary>
        private readonly ManualResetEvent _event = new ManualResetEvent(false);
        private readonly Queue<IMessageTask> _queue = new Queue<IMessageTask>();

        public JabberMessageQueue(JabberUtils jabberUtils, JabberWrapper jabberWrapper)
        {
            _jabberUtils = jabberUtils;
            _jabberWrapper = jabberWrapper;

            // JabberUtils reaches CleanQueue and the send methods through this reference, so this
            // call has to happen before its authentication or resumption handlers run.
            _jabberUtils.SetMessageQueue(this);
            // Run loops forever, so each instance keeps one consumer over its own queue for as
            // long as the process lives.
            Task.Run(() => Run());
        }

        /// <summary>
        /// Reset happens under the same lock, so Run then finds an empty queue and waits again.
        /// </summary>
        public void CleanQueue()
        {
            lock (_queue)
            {
                _queue.Clear();
                _event.Reset();
            }
        }

        /// <summary>
        /// The returned Task completes with the id that JabberWrapper.SendMessage returns, once the
        /// consumer has run this task.
        /// </summary>
        public Task<string> SendMessage(string to, string message, string id = null)
        {
            var task = new MessageTask(_jabberWrapper, to, message, id);
            Queue(task);
            return task.Task;
        }

        public Task<string> SendGroupMessage(string chatName, string phone, string message, string id = null)
        {
            var task = new GroupMessageTask(_jabberWrapper, chatName, phone, message, id);
            Queue(task);
            return task.Task;
        }

        /// <summary>
        /// ActionTask has no completion source, so callers cannot tell when the action has been
        /// sent.
        /// </summary>
        public void SendAction(string to, ActionType type)
        {
            var task = new ActionTask(_jabberWrapper, to, type);
            Queue(task);
        }

        private void Queue(IMessageTask task)
        {
            lock (_queue)
            {
                _queue.Enqueue(task);
                _event.Set();
            }
        }

        private async void Run()
        {
            while (true)
            {
                IMessageTask task;
                _event.WaitOne();

                lock (_queue)
                {
                    // CleanQueue may have emptied the queue since WaitOne returned; it has reset
                    // the event too, so the loop waits again.
                    if (_queue.Count == 0)
                        continue;

                    task = _queue.Dequeue();

                    // Reset happens only when this dequeue emptied the queue. With three items
                    // queued, the event stays set and the next two passes do not block.
                    if (_queue.Count == 0)
                        _event.Reset();
                }

                bool isSuccess;

                // Retries the same task, waiting 1 s after each exception, with no retry limit.
                // While one task keeps failing, every task queued after it waits.
                do
                {
                    isSuccess = true;

                    try
                    {
                        task.Run();
                    }
                    catch (Exception)
                    {
                        isSuccess = false;
                    }

                    if (!isSuccess)
                    {
                        await Task.Delay(1000);
                    }
                }
                while (!isSuccess);
            }
        }

        interface IMessageTask
        {
            void Run();
        }

        class MessageTask : IMessageTask
        {
            private readonly JabberWrapper _jabberWrapper;
            private readonly string _to;
            private readonly string _message;
            private readonly string _id;
            private readonly TaskCompletionSource<string> _completionSource = new TaskCompletionSource<string>();

            public MessageTask(JabberWrapper jabberWrapper, string to, string message, string id)
            {
                _jabberWrapper = jabberWrapper;
                _to = to;
                _message = message;
                _id = id;
            }

            public Task<string> Task
            {
                get { return _completionSource.Task; }
            }

            public void Run()
            {
                var id = _jabberWrapper.SendMessage(_to, _message, _id);
                // Whatever SendMessage returns, null included, completes the Task. Only an
                // exception from SendMessage makes Run retry.
                _completionSource.SetResult(id);
            }
        }

        class GroupMessageTask : IMessageTask
        {
            private readonly JabberWrapper _jabberWrapper;
            private readonly string _chatName;
            private readonly string _phone;
            private readonly string _message;
            private readonly string _id;
            private readonly TaskCompletionSource<string> _completionSource = new TaskCompletionSource<string>();

            public GroupMessageTask(JabberWrapper jabberWrapper, string chatName, string phone, string message, string id)
            {
                _jabberWrapper = jabberWrapper;
                _chatName = chatName;
                _phone = phone;
                _message = message;
                _id = id;
            }

            public Task<string> Task
            {
                get { return _completionSource.Task; }
            }

            public void Run()
            {
                var id = _jabberWrapper.SendGroupMessage(_chatName, _phone, _message, _id);

                // A null id throws, so Run retries this send after a second instead of completing
                // the Task with null.
                if (id == null)
                    throw new NullReferenceException();

                _completionSource.SetResult(id);
            }
        }



        class ActionTask : IMessageTask
        {
            private readonly JabberWrapper _jabberWrapper;
            private readonly string _to;
            private readonly ActionType _action;

            public ActionTask(JabberWrapper jabberWrapper, string to, ActionType action)
            {
                _jabberWrapper = jabberWrapper;
                _to = to;
                _action = action;
            }
            public void Run()
            {
                _jabberWrapper.SendAction(_to, _action);
            }
        }
    }
}
