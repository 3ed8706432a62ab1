/*
 * Holds one status check for a service URL: a status function, a completion callback and the last
 * observed status. UpdateStatus calls the function and fires the callback only when the status
 * code differs from the stored one, so repeated identical results stay silent.
 */
using System;
using Alnotor.Infrastructure;


namespace Alnotor.MobileSMARTS.ServerAdmin
{
    public class WebServiceCheckConnectionRequest
    {
        public delegate Alnotor.Infrastructure.WebServerStatus GetStatusFunc();
        public delegate void RequestCompleteDelegate(WebServiceCheckConnectionRequest req);

        GetStatusFunc _getStatusFunc;
        RequestCompleteDelegate _completeFunc;
        String _serviceUrl;
        /// <summary>
        /// Starts as a default status, so the first check reports only if its code differs from
        /// that default.
        /// </summary>
        WebServerStatus _result = new WebServerStatus();

        public WebServiceCheckConnectionRequest(string url, GetStatusFunc reqFunc, RequestCompleteDelegate reqComplete)
        {
            _serviceUrl = url;
            _getStatusFunc = reqFunc;
            _completeFunc = reqComplete;

        }

        public bool UpdateStatus()
        {
            bool update = false;
            try
            {
                WebServerStatus res = _getStatusFunc();
                // Only the code is compared; a result with the same code but a new description is
                // ignored.
                if (res.Code != _result.Code)
                {
                    _result = res;
                    update = true;
                }
            }
            catch (System.Net.WebException wex)
            {
                // Any failure maps to NoConnection with the exception message; repeated failures
                // while already in NoConnection neither log nor notify.
                if (_result.Code != WebServerStatus.StatusCode.NoConnection)
                {
                    _result = new WebServerStatus() { Code = WebServerStatus.StatusCode.NoConnection, ErrDescription = wex.Message };
                    update = true;
                }
            }
            catch (Exception ex)
            {
                if(_result.Code != WebServerStatus.StatusCode.NoConnection)
                {
                    // Non-network exceptions are also logged, but only on the transition into
                    // NoConnection.
                    Log.Write("WebServiceCheckConnectionRequest.UpdateStatus", ex);
                    _result = new WebServerStatus() { Code = WebServerStatus.StatusCode.NoConnection, ErrDescription = ex.Message };
                    update = true;
                }
            }


            // The callback runs on the caller's thread, which for the helper is a thread-pool
            // worker.
            if (update && _completeFunc != null)
            {
                _completeFunc(this);
            }

            return update;
        }

        public String ServiceUrl
        {
            get
            {
                return _serviceUrl;
            } 
        }

        public WebServerStatus Result
        {
            get
            {
                return _result;
            } 
            set
            {
                _result = value;
            } 
        }



    }
}
