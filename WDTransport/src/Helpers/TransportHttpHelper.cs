/*
 * Sends OAuth-signed HTTP requests through the inherited HttpHelper and retries some failures.
 * GetRequest signs each URL through the session's IOAuthV1 implementation. Four retry delegates
 * (object, JSON object, stream and string) share one retry loop and one lock object. The public
 * SendRequest methods run a delegate on a task and block until it finishes. The static helpers
 * build URL-encoded path text for those requests.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using WDHttpHelper;

using WDTransport.OAuth1;
using WDTransport.Factories;

namespace WDTransport.Helpers
{
  public class TransportHttpHelper : HttpHelper
  {
    /// <summary>
    /// The one lock shared by all four retry delegates, so threads using the same helper instance
    /// take turns signing a request and reading its response.
    /// </summary>
    private object _syncRoot = new object();

    public TransportHttpHelper(KeyValueConfigurationCollection config, string rootFolder) : base(config, rootFolder) { }

    public HttpWebRequest GetRequest(ISession session, Uri url, string method)
    {
      // A session that does not implement IOAuthV1 gives null here, and the next line then throws
      // a NullReferenceException rather than a WebException, which the retry loops do not catch.
      var oauth = (session as IOAuthV1);
      var signedUrl = oauth.GetSignedUrl(url, method);

      var request = WebRequest.Create(signedUrl) as HttpWebRequest;
      // The URL was signed for this method, so the request must be sent with the same one.
      request.Method = method;

      return request;
    }

    /// <summary>
    /// Retries only on socket-level failures or 503 responses, sleeping SleepTime between attempts;
    /// any other WebException, and the last attempt's, is rethrown. RetryCount counts all attempts,
    /// so zero or less makes no request and returns null. A request is re-signed on each try, under
    /// a lock, so only one request per helper is in flight at a time.
    /// </summary>
    private Func<TransportHttpHelper, ISession, Uri, string, Type, HttpStatusCode[], object> asyncSendRequestGetResponseObject =
      new Func<TransportHttpHelper, ISession, Uri, string, Type, HttpStatusCode[], object>((helper, session, url, method, type, ignoreCodes) =>
      {
        object result = null;

        var retry = true;
        // The count drops only on failure. For example, RetryCount 3 allows three attempts: the
        // first two failures each sleep once, and the third rethrows.
        var count = helper.RetryCount;
        while (retry && 0 < count)
        {
          try
          {
            lock (helper._syncRoot)
            {
              // A newly signed request is built for each attempt instead of resending the previous
              // one.
              var request = helper.GetRequest(session, url, method);
              result = helper.GetResponseObject(request, type, ignoreCodes, null, true, false);
            }
            retry = false;
          }
          catch (WebException we)
          {
            // The count drops before the retry decision, so the check below sees how many attempts
            // remain.
            --count;
            retry = false;

            // A SocketException inside the WebException means the connection failed before any
            // HTTP response arrived, and this is treated as retryable.
            if (null != we.InnerException as SocketException)
            {
              retry = true;
            }
            else
            {
              // Of the HTTP errors, only 503 is retried. A 404 or 500, for example, goes straight
              // to the rethrow.
              var response = we.Response as HttpWebResponse;
              if (response != null)
              {
                if (HttpStatusCode.ServiceUnavailable == response.StatusCode)
                {
                  retry = true;
                }
              }
            }

            if (retry && 0 < count)
            {
              // The sleep happens outside the lock, so other threads can send their requests
              // during the wait.
              Thread.Sleep(helper.SleepTime);
            }
            else
            {
              // The last allowed attempt's error is rethrown, retryable or not.
              throw;
            }
          }
        }

        return result;
      });

    /// <summary>
    /// Same retry and locking rules as the object delegate, but the response is read with
    /// GetResponseJsonObject.
    /// </summary>
    private Func<TransportHttpHelper, ISession, Uri, string, Type, HttpStatusCode[], object> asyncSendRequestGetResponseJsonObject =
      new Func<TransportHttpHelper, ISession, Uri, string, Type, HttpStatusCode[], object>((helper, session, url, method, type, ignoreCodes) =>
      {
        object result = null;

        var retry = true;
        var count = helper.RetryCount;
        while (retry && 0 < count)
        {
          try
          {
            lock (helper._syncRoot)
            {
              var request = helper.GetRequest(session, url, method);
              result = helper.GetResponseJsonObject(request, type, ignoreCodes, null, true, false);
            }
            retry = false;
          }
          catch (WebException we)
          {
            // Same bookkeeping as the object delegate: a failure uses up one attempt, whether or
            // not it is retried.
            --count;
            retry = false;

            if (null != we.InnerException as SocketException)
            {
              retry = true;
            }
            else
            {
              var response = we.Response as HttpWebResponse;
              if (response != null)
              {
                if (HttpStatusCode.ServiceUnavailable == response.StatusCode)
                {
                  retry = true;
                }
              }
            }

            if (retry && 0 < count)
            {
              Thread.Sleep(helper.SleepTime);
            }
            else
            {
              throw;
            }
          }
        }

        return result;
      });

    public object SendRequestGetResponseObject(ISession session, Uri url, string method, Type type, HttpStatusCode[] ignoreCodes)
    {
      // The call blocks until the task ends; an exception reaches the caller wrapped in an
      // AggregateException, not as a WebException.
      var task = Task.Factory.StartNew<object>(() => asyncSendRequestGetResponseObject(this, session, url, method, type, ignoreCodes), TaskCreationOptions.PreferFairness);
      // Wait blocks the calling thread, so running on a task adds no concurrency for this caller.
      // Concurrency between callers is limited by the shared lock.
      task.Wait();

      return task.Result;
    }

    public object SendRequestGetResponseJsonObject(ISession session, Uri url, string method, Type type, HttpStatusCode[] ignoreCodes)
    {
      // Blocks the same way as SendRequestGetResponseObject, and exceptions come back wrapped in
      // an AggregateException.
      var task = Task.Factory.StartNew<object>(() => asyncSendRequestGetResponseJsonObject(this, session, url, method, type, ignoreCodes), TaskCreationOptions.PreferFairness);
      task.Wait();

      return task.Result;
    }

    /// <summary>
    /// Same retry loop. The stream is returned after the lock is released, so the caller reads it
    /// outside the lock.
    /// </summary>
    private Func<TransportHttpHelper, ISession, Uri, string, HttpStatusCode[], Stream> asyncSendRequestGetResponseStream =
      new Func<TransportHttpHelper, ISession, Uri, string, HttpStatusCode[], Stream>((helper, session, url, method, ignoreCodes) =>
      {
        Stream result = null;

        var retry = true;
        var count = helper.RetryCount;
        while (retry && 0 < count)
        {
          try
          {
            lock (helper._syncRoot)
            {
              var request = helper.GetRequest(session, url, method);
              // Only errors thrown while getting the stream are retried. Failures while the caller
              // later reads the stream are not covered by this loop.
              result = helper.GetResponseStream(request, ignoreCodes, null, true, false);
            }
            retry = false;
          }
          catch (WebException we)
          {
            --count;
            retry = false;

            if (null != we.InnerException as SocketException)
            {
              retry = true;
            }
            else
            {
              var response = we.Response as HttpWebResponse;
              if (response != null)
              {
                if (HttpStatusCode.ServiceUnavailable == response.StatusCode)
                {
                  retry = true;
                }
              }
            }

            if (retry && 0 < count)
            {
              Thread.Sleep(helper.SleepTime);
            }
            else
            {
              throw;
            }
          }
        }

        return result;
      });

    /// <summary>
    /// Same retry loop, with the body read into a string inside the lock.
    /// </summary>
    private Func<TransportHttpHelper, ISession, Uri, string, HttpStatusCode[], string> asyncSendRequestGetResponseString =
      new Func<TransportHttpHelper, ISession, Uri, string, HttpStatusCode[], string>((helper, session, url, method, ignoreCodes) =>
      {
        string result = null;

        var retry = true;
        var count = helper.RetryCount;
        while (retry && 0 < count)
        {
          try
          {
            lock (helper._syncRoot)
            {
              var request = helper.GetRequest(session, url, method);
              result = helper.GetResponseString(request, ignoreCodes, null, true, false);
            }
            retry = false;
          }
          catch (WebException we)
          {
            --count;
            retry = false;

            if (null != we.InnerException as SocketException)
            {
              retry = true;
            }
            else
            {
              var response = we.Response as HttpWebResponse;
              if (response != null)
              {
                if (HttpStatusCode.ServiceUnavailable == response.StatusCode)
                {
                  retry = true;
                }
              }
            }

            if (retry && 0 < count)
            {
              Thread.Sleep(helper.SleepTime);
            }
            else
            {
              throw;
            }
          }
        }

        return result;
      });

    public Stream SendRequestGetResponseStream(ISession session, Uri url, string method, HttpStatusCode[] ignoreCodes)
    {
      // Blocks until the stream delegate ends. A null result is possible only when RetryCount is
      // zero or less.
      var task = Task.Factory.StartNew<Stream>(() => asyncSendRequestGetResponseStream(this, session, url, method, ignoreCodes), TaskCreationOptions.PreferFairness);
      task.Wait();

      return task.Result;
    }

    public string SendRequestGetResponseString(ISession session, Uri url, string method, HttpStatusCode[] ignoreCodes)
    {
      // Blocks the same way for the string variant. When RetryCount is zero or less, no request is
      // sent and null is returned.
      var task = Task.Factory.StartNew<string>(() => asyncSendRequestGetResponseString(this, session, url, method, ignoreCodes), TaskCreationOptions.PreferFairness);
      task.Wait();

      return task.Result;
    }

    /// <summary>
    /// Trims delimiters, switches to forward slashes and removes a leading rootFolder before
    /// URL-encoding. The rootFolder match is case-sensitive and expects forward slashes, e.g. root
    /// "data" and path "\data\x.txt" give the encoded "/x.txt".
    /// </summary>
    public static string GetRelativePath(string rootFolder, string path)
    {
      // Trim removes delimiters from both ends, so a trailing separator is dropped as well as a
      // leading one.
      var relativePath = path.Trim(PathDelimiters);
      relativePath = relativePath.Replace('\\', '/');
      // The added "/" keeps root "data" from matching "database/x", which stays whole. The
      // exact-equality test covers a path that is the root itself.
      if (relativePath == rootFolder || relativePath.StartsWith(rootFolder + "/"))
      {
        // The remainder keeps its leading "/", and a path equal to the root becomes an empty
        // string before encoding.
        relativePath = relativePath.Substring(rootFolder.Length);
      }

      return OAuthBase.UrlEncode(relativePath);
    }

    public static string GetUriEscapeDataString(string value)
    {
      // Uses the same encoder as GetRelativePath, for a single value with no trimming or root
      // removal.
      return OAuthBase.UrlEncode(value);
    }
  }
}
