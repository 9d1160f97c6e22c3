/*
 * Carries the outcome of one HTTP request to its completion handlers: a result kind, an optional
 * exception and the caller's token. Result starts as Success, so only failure paths need to set
 * it.
 */
using System;

namespace WDHttpHelper
{
    public class BaseRequestEventArgs : EventArgs
    {

        public enum ResultType
        {
            Success,
            NetworkError,
            Timeout,
            Unauthorized,
            Cancelled,
            UnknownError
        } 

        public object UserToken { get; set; }
        public ResultType Result { get; set; }
        public Exception Ex { get; set; }

        public BaseRequestEventArgs()
            : base()
        {
            Result = ResultType.Success;
        }

        /// <summary>
        /// When an exception is present only its message is returned; otherwise every public
        /// property, subclass properties included, is written as one "Name: value" line.
        /// </summary>
        public override string ToString()
        {
            System.Reflection.PropertyInfo[] props = this.GetType().GetProperties();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            if (this.Ex != null)
                sb.Append(this.Ex.Message);
            else
                foreach (System.Reflection.PropertyInfo prop in props)
                    sb.Append(string.Concat(prop.Name, ": ",  prop.GetValue(this, null), Environment.NewLine));

            return sb.ToString();
        }

    }
}
