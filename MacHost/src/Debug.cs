/*
 * Holds one shared "MacHost" logger that RCApplication wraps in a per-instance InstanceLogger.
 */
using Proxy.Mono.Utility.PrxLog;

namespace MacHost
{
    internal static class Debug
    {
        /// <summary>
        /// Created once when the class is first used; not readonly, so assignment replaces it for
        /// every later caller.
        /// </summary>
        public static Logger Log = new Logger("MacHost");
    }
}
