/*
 * Singleton that checks web service connection status on a thread-pool worker, with at most one
 * pending request per URL. AddRequest stores the request under its URL, ignores a URL that is
 * already pending, queues it and starts the worker on the first call. The worker drains the queue
 * every three seconds and runs each status check outside the lock. Each dequeued request is
 * removed, so a URL is checked once per accepted AddRequest call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Alnotor.Infrastructure;
using System.Diagnostics;

namespace Alnotor.MobileSMARTS.ServerAdmin
{
    /// <summary>
    /// статус подключения весьма инерционная система, посему маловажно, раз в 3 секунды ее проверять
    /// </summary>
    public class WebServiceCheckConnectionHelper
    {
        #region instance
        static WebServiceCheckConnectionHelper _instance;
        public static WebServiceCheckConnectionHelper Instance
        {
            get
            {
                if(_instance == null)
                    _instance = new WebServiceCheckConnectionHelper();

                return _instance;
            }
        }

        WebServiceCheckConnectionHelper() {}
        #endregion

        bool _started = false;
        const int QUEUE_PROCESSING_TIMEOUT = 3000;
        Queue<String> _queue = new Queue<string>();
        Dictionary<String,WebServiceCheckConnectionRequest> _reqData = new Dictionary<string,WebServiceCheckConnectionRequest>(StringComparer.OrdinalIgnoreCase); 

        public void AddRequest(String url, WebServiceCheckConnectionRequest.GetStatusFunc reqFunc,WebServiceCheckConnectionRequest.RequestCompleteDelegate reqCompleteFunc)
        {
            lock (_queue)
            {
                // A URL already queued keeps its first callbacks; the new ones are dropped.
                if (_reqData.ContainsKey(url)) return;

                Debug.WriteLine("Adding " + url);
                WebServiceCheckConnectionRequest req = new WebServiceCheckConnectionRequest(url, reqFunc, reqCompleteFunc);
                _reqData[url] = req;

                _queue.Enqueue(url);

                // The worker is started once under the lock and loops forever, so later calls only
                // enqueue.
                if (!_started)
                {
                    _started = true;

                    // Start the processing thread!
                    System.Threading.ThreadPool.QueueUserWorkItem(
                        delegate(object obj) 
                        {
                            WebServiceCheckConnectionThreadProc(); 
                        });
                }
            }
        }

        private void WebServiceCheckConnectionThreadProc()
        {
            for (; ; )
            {
                ProcessQueue();
                // After the queue empties, the worker sleeps 3000 ms before looking again, so a
                // new request can wait up to that long.
                System.Threading.Thread.Sleep(QUEUE_PROCESSING_TIMEOUT);
            }
        }

        private void ProcessQueue()
        {
            for (; ; )
            {
                WebServiceCheckConnectionRequest req = null;
                lock (_queue)
                {
                    if (_queue.Count == 0)
                        break;

                    String url = _queue.Dequeue();
                    // The queue and dictionary change together under the lock, so each dequeued
                    // URL has its entry; UpdateStatus runs after the lock is released, so slow
                    // checks do not block AddRequest.
                    req = _reqData[url];
                    _reqData.Remove(url);
                }

                // Perform the request
                req.UpdateStatus();               
            }
        }


 
        
    }
}
