/*
 * Runs one HTTP request on a thread-pool thread through WebClient and turns its outcome into a
 * result of type T. A subclass supplies the method, address, body and the GetResults conversion.
 * BeginAsync starts the work. The shared completion handler then stores the result, signals a wait
 * handle, calls the optional callback and raises Completed. EndAsync, or Begin which pairs the two
 * calls, blocks on that handle to fetch the result. Each instance runs at most one request,
 * because the started flag is never reset.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.ComponentModel;

namespace WDHttpHelper
{
    public abstract class BaseWebRequest<T> : ICancelableRequest where T : BaseRequestEventArgs, new()
    {
        /// <summary>
        /// Signalled once _results is stored, and also used as the lock for _started. An
        /// AutoResetEvent releases a single waiter and then resets, so only the first EndAsync to
        /// wait receives the result; a second wait runs until its timeout.
        /// </summary>
        private AutoResetEvent _waitHandle = new AutoResetEvent(false);
        private bool _started;
        private WebClient _webClient;
        /// <summary>
        /// Written by the completion handler before the handle is set, so EndAsync reads it only
        /// once it is complete.
        /// </summary>
        private T _results;
        private CompletedCallback _callback;

        public delegate void CompletedCallback(T results);

        protected abstract string Method { get; }
        protected abstract string Url { get; }
        protected abstract string BodyData { get; }
        protected abstract T GetResults(object result);

        public event EventHandler<T> Completed;

        protected Dictionary<HttpRequestHeader, string> Headers { get; set; }

        /// <summary>
        /// Synchronous form: it starts the request and waits up to timeoutMs, where -1 waits
        /// without limit.
        /// </summary>
        public T Begin(int timeoutMs = -1)
        {
            BeginAsync();
            return EndAsync(timeoutMs);
        }

        public void BeginAsync(object userToken = null, CompletedCallback callback = null)
        {
            // Checked on the caller's thread, under a lock, so a second call throws to its caller.
            lock (_waitHandle)
            {
                if (_started)
                    throw new InvalidOperationException("Request already started");

                _started = true;
            }

            ThreadPool.QueueUserWorkItem(o =>
                {
                    // Stored before the WebClient starts, so the callback is already in place when
                    // the completion handler reads it.
                    _callback = callback;

                    _webClient = new WebClient();

                    if (Headers != null && Headers.Count > 0)
                    {
                        foreach (var key in Headers.Keys)
                            _webClient.Headers[key] = Headers[key];
                    }

                    string address = Url;

                    // new Uri below needs an absolute address, so an address that is not well
                    // formed is escaped first; for example, a space becomes %20.
                    if (!Uri.IsWellFormedUriString(address, UriKind.Absolute))
                        address = Uri.EscapeUriString(address);

                    // GET reads the reply as a stream, while PUT, POST and DELETE send BodyData as
                    // a string; the completed handler is attached before the call starts. No other
                    // method has a case here, so it starts nothing.
                    switch (Method)
                    {
                        case HttpHelper.REST_METHOD_GET:
                            _webClient.OpenReadCompleted += _webClient_OpenReadCompleted;
                            _webClient.OpenReadAsync(new Uri(address), userToken);
                            break;
                        case HttpHelper.REST_METHOD_PUT:
                        case HttpHelper.REST_METHOD_POST:
                        case "DELETE":
                            _webClient.UploadStringCompleted += _webClient_UploadStringCompleted;
                            _webClient.UploadStringAsync(new Uri(address), Method, BodyData, userToken);
                            break;
                    }
                });
        }

        /// <summary>
        /// On timeout a fresh T marked Timeout is returned; the request itself keeps running and
        /// may still call back and raise Completed later.
        /// </summary>
        public T EndAsync(int timeoutMs = -1)
        {
            // Using Wait Handle here instead of until.IsComplete so that a Timeout can be specified.
            if (!_waitHandle.WaitOne(timeoutMs))
                return new T { Result = BaseRequestEventArgs.ResultType.Timeout };
            else
                return _results;
        }

        /// <summary>
        /// Reading e.Result throws when the call failed or was cancelled, so result falls back to
        /// null and the cause is read from e instead.
        /// </summary>
        private void _webClient_OpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            object result;

            try
            {
                result = e.Result;
            }
            catch
            {
                result = null;
            }

            _webClient_Completed(sender, e, result);
        }

        /// <summary>
        /// Same as the read handler, but for the reply text that UploadStringAsync returns.
        /// </summary>
        private void _webClient_UploadStringCompleted(object sender, UploadStringCompletedEventArgs e)
        {
            object result;

            try
            {
                result = e.Result;
            }
            catch
            {
                result = null;
            }

            _webClient_Completed(sender, e, result);
        }

        /// <summary>
        /// Maps a finished WebClient call to a T: Cancelled, then error kinds, then the subclass
        /// conversion on success.
        /// </summary>
        private void _webClient_Completed(object sender, AsyncCompletedEventArgs e, object result)
        {
            try
            {
                // A cancelled call carries an error as well, so it is told apart first.
                if (e.Cancelled)
                {
                    _results = new T { Result = BaseRequestEventArgs.ResultType.Cancelled };
                }
                else if (e.Error != null)
                {
                    if (e.Error is WebException)
                    {
                        BaseRequestEventArgs.ResultType _errorResult = BaseRequestEventArgs.ResultType.NetworkError;

                        // Find out why the WebException occurred.
                        WebExceptionStatus webStatus = ((WebException)e.Error).Status;

                        // Find out the Http Status Code.
                        HttpWebResponse errorResponse = ((WebException)e.Error).Response as HttpWebResponse;
                        HttpStatusCode? statusCode = errorResponse != null ? errorResponse.StatusCode : (HttpStatusCode?)null;

                        // Only a protocol or unknown failure whose reply carries 401 becomes
                        // Unauthorized; every other WebException, including one with Timeout
                        // status, stays NetworkError.
                        if (webStatus == WebExceptionStatus.ProtocolError ||
                            webStatus == WebExceptionStatus.UnknownError)
                        {
                            if (statusCode == HttpStatusCode.Unauthorized)
                            {
                                _errorResult = BaseRequestEventArgs.ResultType.Unauthorized;
                            }
                        }

                        _results = new T { Result = _errorResult, Ex = e.Error };
                    }
                    else
                        _results = new T { Result = BaseRequestEventArgs.ResultType.NetworkError, Ex = e.Error };
                }
                else
                {
                    // On success the result is the Stream for GET and the reply string for the
                    // upload methods.
                    _results = GetResults(result);
                }

                // GetResults may return null, and then no token is attached.
                if (_results != null)
                    _results.UserToken = e.UserState;
            }
            catch (Exception ex)
            {
                // Reached when GetResults throws, so a conversion failure is reported as
                // NetworkError with that exception.
                _results = new T { Result = BaseRequestEventArgs.ResultType.NetworkError, Ex = ex, UserToken = e.UserState };
            }
            finally
            {
                // Release the thread.
                _waitHandle.Set();

                // Do the callback if there is one.
                if (_callback != null)
                    _callback(_results);

                // Raise the event if there are any subscribers.
                if (Completed != null)
                    Completed(this, _results);
            }
        }

        /// <summary>
        /// Acts only while a call is in flight, and the cancelled call then completes with Result
        /// set to Cancelled. Until the worker thread has created the WebClient there is nothing to
        /// cancel.
        /// </summary>
        public void CancelRequest()
        {
            if (_webClient != null && _webClient.IsBusy)
                _webClient.CancelAsync();
        }
    }
}
