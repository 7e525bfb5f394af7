// Stand-in for the outside library SupportedProducts: only the members rensaRen calls, written from its callers.

using System;

namespace SupportedProducts.Products
{
    /// <summary>
    /// Settings the program gives this library at startup
    /// </summary>
    public static class SupportProductInteraction
    {
        /// <summary>
        /// Folder of the suite's libraries for the host products
        /// </summary>
        public static string ExtensionsDirectory { get; set; }

        /// <summary>
        /// Reports an exception of this library
        /// </summary>
        public static Action<Exception> ShowExceptionAction { get; set; }

        /// <summary>
        /// Reports an exception of this library without logging it
        /// </summary>
        public static Action<Exception> ShowExceptionActionWithoutLog { get; set; }

        /// <summary>
        /// Text: the Renga connection application is not found
        /// </summary>
        public static string RengaConnectionApplicationNotFound { get; set; }

        /// <summary>
        /// Text: the suite's Renga module is not found
        /// </summary>
        public static string RengaConnectionModPlusModuleNotFound { get; set; }

        /// <summary>
        /// Text: the Renga SDK is not found
        /// </summary>
        public static string RengaConnectionSdkNotFound { get; set; }
    }
}
