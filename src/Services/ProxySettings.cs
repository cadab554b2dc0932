/*
 * Holds the proxy address and optional login that a connector reads from ProxySettings.Json when
 * it enables proxying.
 */
namespace ExtensionsCore.Services
{
    public class ProxySettings
    {
        public string Url { get; set; }
        /// <summary>
        /// The proxy gets credentials only when this is non-empty; otherwise Password is ignored.
        /// </summary>
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
