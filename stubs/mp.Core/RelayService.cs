// Stand-in for the outside library mp.Core: only the members rensaRen calls, written from its callers.
// The callers say nothing of what the relay does, so this plain stand-in runs no relay: it lets the program start and stop.

using System;
using System.Net.Http;

namespace mp.Core.Relay
{
    /// <summary>
    /// Local relay service (stand-in: relays nothing)
    /// </summary>
    public static class RelayService
    {
        /// <summary>
        /// Starts the relay
        /// </summary>
        /// <param name="setProxy">Sets the program's proxy on a handler</param>
        /// <param name="log">Writes a line to the program's log</param>
        public static void Start(Action<HttpClientHandler> setProxy, Action<string> log)
        {
            log("[RELAY] Stand-in relay service: nothing to relay");
        }

        /// <summary>
        /// Stops the relay
        /// </summary>
        public static void Stop()
        {
        }
    }
}
