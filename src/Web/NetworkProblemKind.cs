namespace rensaRen.Web
{
    /// <summary>
    /// Kind of a network problem
    /// </summary>
    public enum NetworkProblemKind
    {
        /// <summary>
        /// Not a network problem
        /// </summary>
        None,

        /// <summary>
        /// No connection to the server (no network, DNS, socket errors, timeouts)
        /// </summary>
        Connection,

        /// <summary>
        /// An HTML page came instead of the server's data
        /// </summary>
        HtmlResponse
    }
}
