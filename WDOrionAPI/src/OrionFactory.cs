/*
 * Builds Orion clients for an IP address, using a timeout of 300000 unless one is given.
 */
namespace WDOrionAPI
{
    public class OrionFactory : IOrionFactory
    {
        public IOrion Create(string ipAddress)
        {
            return new Orion(ipAddress, 300000);
        }

        public IOrion Create(string ipAddress, int timeout)
        {
            return new Orion(ipAddress, timeout);
        }
    }
}
