/*
 * Holds the three ISamlAuthorization strings as plain read-write auto-properties, with no checks,
 * no defaults beyond null and no behaviour.
 */
using WDTransport.Factories;
using WDTransport.Functions;

namespace WDTransport.Data
{
    public class SamlAuthorization : ISamlAuthorization
    {
        #region ISamlAuthorization Members

        public string AuthorizationCallbackUrl { set; get; }

        public string AuthorizationRequestUrl { get; set; }


        public string SessionReferenceKey { set; get; }

        #endregion
    }
}
