/*
 * Runs requests on one background thread of below-normal priority, started in the constructor.
 * RunRequest stores the request and signals an AutoResetEvent. The thread then clears the slot,
 * awaits Execute and passes the request to OnRequestComplete. Because ExecuteRequest is async
 * void, the loop goes back to waiting at its first incomplete await.
 */
using System;
using System.Threading;
using SolbeTec.FileAPI;

namespace SolbeTec.Core.Utils.FileAPI
{
    internal class ThreadClass
    {
        private const long THREAD_SLEEP_DURATION = 312500L;
        private Guid id = Guid.NewGuid();

        internal Thread m_thread;
        internal IAsyncRequest m_request;

        internal ThreadClass()
        {
            ThreadStart requestStart = new ThreadStart(RequestThreadFunc);
            m_thread = new Thread(requestStart);
            m_thread.IsBackground = true;
            m_thread.Priority = ThreadPriority.BelowNormal;
            m_thread.Start();
        }

		private object requestLock = new object();
        EventWaitHandle m_waitHandle = new AutoResetEvent(false);
        private void RequestThreadFunc()
        {
            while (true)
            {
                m_waitHandle.WaitOne();
                ExecuteRequest();
            }
        }

        /// <summary>
        /// Only one request is held: a second call before the thread takes the first overwrites it,
        /// and the event is set only once.
        /// </summary>
        internal void RunRequest(IAsyncRequest _request)
        {
            m_request = _request;
            m_waitHandle.Set();
        }
        internal WeakEvent<Action<IAsyncRequest>> OnRequestComplete;
        private async void ExecuteRequest()
        {
            IAsyncRequest request = m_request;
            m_request = null;
            await request.Execute();
            OnRequestComplete?.Throw(request);
        }
    }
}
