// Stands in for AMP's ExtNetworkInfo (the cached external IP look-up). Plain: it looks nothing up.
using System.Net;

namespace ModuleShared
{
    public static class ExtNetworkInfo
    {
        /// <summary>
        /// Always yields null here, where the real look-up can return the machine's external
        /// address, so callers must handle a null address.
        /// </summary>
        public static Task<IPAddress?> TryGetExternalIP() => Task.FromResult<IPAddress?>(null);
    }
}
