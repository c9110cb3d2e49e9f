/*
 * Runs queued callbacks one at a time, in queue order, on a single background thread. Any thread
 * can queue a callback with up to two arguments. The callback is wrapped as a deferred call and
 * enqueued under a lock, and the thread is woken through an auto-reset event. The thread loop
 * takes one message per pass and waits on the event only when the queue is empty. Start must run
 * before queued calls are handled, and Stop makes the loop exit at its next check, leaving any
 * remaining messages unhandled.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ValnoZa.Communication
{
    public class MessageDispatcher
    {
        //----------------------------------------------------------------------
        public delegate void MessageDispatcherCallBack(object param1, object param2);

        //----------------------------------------------------------------------
        private class DeferredFunctionCall
        {
            public MessageDispatcherCallBack CallBack { get; set; }
            public Object Param1 { get; set; }
            public Object Param2 { get; set; }
        }

        // ---------- Member Variables
        private String m_name;
        /// <summary>
        /// Every non-null message must be a DeferredFunctionCall, because HandleMessage casts each
        /// one.
        /// </summary>
        private Queue<Object> m_messageQueue;
        /// <summary>
        /// A Set that comes before the thread waits stays signalled, so no wakeup is lost. Several
        /// Sets still count as one, which is why the loop drains the queue by checking the count
        /// instead of taking one message per wake.
        /// </summary>
        private AutoResetEvent m_messageQueuedEvent;
        private Thread m_thread;
        private Boolean m_runThread;

        //----------------------------------------------------------------------
        public MessageDispatcher(String name)
        {
            m_name = name;
            m_messageQueue = new Queue<Object>();
            m_messageQueuedEvent = new AutoResetEvent(false);
            m_runThread = false;
        }

        //----------------------------------------------------------------------
        public void Start()
        {
            m_runThread = true;
            m_thread = new Thread(DispatcherThreadLoop);
            m_thread.Name = m_name;
            // A background thread does not keep the process alive.
            m_thread.IsBackground = true;
            m_thread.Start();
        }

        //----------------------------------------------------------------------
        public void Stop()
        {
            m_runThread = false;
            // Wakes a thread that is waiting on an empty queue so it sees the cleared flag; the
            // thread is not joined.
            m_messageQueuedEvent.Set();
            m_thread = null;
        }

        //----------------------------------------------------------------------
        public void QueueMessage(Object message)
        {
            lock (m_messageQueue)
            {
                m_messageQueue.Enqueue(message);
            }

            m_messageQueuedEvent.Set();
        }

        //----------------------------------------------------------------------
        public void QueueDeferredFunctionCall(MessageDispatcherCallBack callBack, Object param1 = null, Object param2 = null)
        {
            DeferredFunctionCall deferredFunctionCall = new DeferredFunctionCall();
            deferredFunctionCall.CallBack = callBack;
            deferredFunctionCall.Param1 = param1;
            deferredFunctionCall.Param2 = param2;

            QueueMessage(deferredFunctionCall);
        }

        //----------------------------------------------------------------------
        private void HandleMessage(object messageParam)
        {
            if (messageParam != null)
            {
                DeferredFunctionCall deferredFunctionCall = (DeferredFunctionCall)messageParam;
                if (deferredFunctionCall.CallBack != null)
                {
                    deferredFunctionCall.CallBack(deferredFunctionCall.Param1, deferredFunctionCall.Param2);
                }
            }
        }

        //----------------------------------------------------------------------
        private void DispatcherThreadLoop()
        {
            while (m_runThread)
            {
                bool messageQueueCountIsZero = true;

                lock (m_messageQueue)
                {
                    // Checking the count and dequeuing under separate locks works because this
                    // loop is the only place in the class that dequeues.
                    messageQueueCountIsZero = (m_messageQueue.Count == 0);
                }

                if (messageQueueCountIsZero == false)
                {
                    object messageParam = null;

                    lock (m_messageQueue)
                    {
                        messageParam = m_messageQueue.Dequeue();
                    }

                    if (messageParam != null)
                    {
                        HandleMessage(messageParam);
                    }
                }
                else
                {
                    m_messageQueuedEvent.WaitOne();
                }
            }
        }
    }
}
