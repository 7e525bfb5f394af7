/*
 * Decides whether an exception comes from a network problem by searching its tree of inner
 * exceptions breadth first. Connection-type exceptions give Connection. A ClientException or a
 * plain Exception whose message contains an HTML page gives HtmlResponse. IsNetworkProblem and
 * GetProblemKind are thin wrappers over TryFind, which never throws and returns false with kind
 * None when nothing matches. GetExceptionChainMessage is separate and only builds diagnostic text
 * from the InnerException chain.
 */
namespace rensaRen.Web
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Net.Sockets;
    using System.Threading.Tasks;
    using Models.Exceptions;

    /// <summary>
    /// Helpers for classifying network errors raised by API/storage requests
    /// </summary>
    public static class NetworkErrorUtils
    {
        // Сколько exceptions проверять
        private const int MaxCheckedExceptions = 20;

        // Length used to sniff an answer body as an html page
        private const int HtmlSniffLength = 1000;

        /// <summary>
        /// Only these WebException statuses count as connection failures; others, such as
        /// ProtocolError or UnknownError, do not.
        /// </summary>
        private static readonly HashSet<WebExceptionStatus> NetworkWebExceptionStatuses = new HashSet<WebExceptionStatus>
        {
            WebExceptionStatus.ConnectFailure,
            WebExceptionStatus.NameResolutionFailure,
            WebExceptionStatus.ProxyNameResolutionFailure,
            WebExceptionStatus.SendFailure,
            WebExceptionStatus.ReceiveFailure,
            WebExceptionStatus.ConnectionClosed,
            WebExceptionStatus.KeepAliveFailure,
            WebExceptionStatus.PipelineFailure,
            WebExceptionStatus.SecureChannelFailure,
            WebExceptionStatus.TrustFailure,
            WebExceptionStatus.Timeout
        };

        /// <summary>
        /// Проверяет, является ли exception ошибкой сети (нет подключения к серверу и подобное)
        /// </summary>
        /// <param name="exception">Error</param>
        /// <returns></returns>
        public static bool IsNetworkProblem(Exception exception) =>
            GetProblemKind(exception) != NetworkProblemKind.None;

        /// <summary>
        /// Определяет тип ошибки сети
        /// </summary>
        /// <param name="exception">Error</param>
        /// <returns></returns>
        public static NetworkProblemKind GetProblemKind(Exception exception)
        {
            // The matched exception is discarded; only the kind is returned.
            TryFind(exception, out var kind, out _);
            return kind;
        }

        /// <summary>
        /// Проверяет цепочку с внутренними exceptions и возвращает первую сетевую ошибку
        /// </summary>
        /// <param name="exception">Error</param>
        /// <param name="kind">Determinated error kind</param>
        /// <param name="matchedException">Found network error</param>
        /// <returns></returns>
        public static bool TryFind(Exception exception, out NetworkProblemKind kind, out Exception matchedException)
        {
            // Outputs are assigned before the null check so every return path leaves them defined.
            kind = NetworkProblemKind.None;
            matchedException = null;
            if (exception == null)
                return false;

            // Any exception thrown during the search is swallowed, and the method then returns
            // false with kind None.
            try
            {
                // A queue gives breadth-first order, so a match near the top of the tree wins over
                // a deeper one.
                var queue = new Queue<Exception>();
                queue.Enqueue(exception);

                var checkedCount = 0;
                // At most 20 exceptions are examined. A larger tree is cut off and, if no match
                // was found by then, reported as not a network problem.
                while (queue.Count > 0 && checkedCount < MaxCheckedExceptions)
                {
                    var current = queue.Dequeue();
                    checkedCount++;

                    // Connection is tested before HTML on each exception, so an exception matching
                    // both is classified as Connection.
                    if (IsConnectionException(current))
                    {
                        kind = NetworkProblemKind.Connection;
                        matchedException = current;
                        return true;
                    }

                    if (IsHtmlResponseException(current))
                    {
                        kind = NetworkProblemKind.HtmlResponse;
                        matchedException = current;
                        return true;
                    }

                    // InnerException of an AggregateException is its first inner exception.
                    // Continuing after enqueuing all of InnerExceptions stops that first one being
                    // queued twice.
                    if (current is AggregateException aggregateException)
                    {
                        foreach (var inner in aggregateException.InnerExceptions)
                        {
                            if (inner != null)
                                queue.Enqueue(inner);
                        }

                        continue;
                    }

                    // Ordinary exceptions contribute only their single inner exception to the
                    // search.
                    if (current.InnerException != null)
                        queue.Enqueue(current.InnerException);
                }
            }
            catch
            {
                // В этом модуле errors не стоит выбрасывать further
            }

            return false;
        }

        /// <summary>
        /// Для диагностики: выдаёт короткую цепочку сообщений inner exceptions без stack trace
        /// </summary>
        /// <param name="exception">Error</param>
        public static string GetExceptionChainMessage(Exception exception)
        {
            // Only the InnerException chain is followed, so the branches of an AggregateException
            // after the first are not included.
            var messages = new List<string>();
            var current = exception;
            // The loop stops once 10 distinct messages have been collected. Empty and duplicate
            // messages do not count toward that limit.
            while (current != null && messages.Count < 10)
            {
                var message = current.Message?.Trim();
                // Messages are trimmed before the duplicate check, so two messages differing only
                // in surrounding spaces appear once.
                if (!string.IsNullOrEmpty(message) && !messages.Contains(message))
                    messages.Add(message);

                current = current.InnerException;
            }

            // Returns an empty string for a null exception or when every message is empty.
            return string.Join(Environment.NewLine, messages);
        }

        /// <summary>
        /// TaskCanceledException counts as a connection problem, which covers HttpClient timeouts
        /// as well as cancellation by the caller.
        /// </summary>
        private static bool IsConnectionException(Exception exception)
        {
            return exception is ServiceConnectionException
                || exception is SocketException
                || exception is HttpRequestException
                || exception is TaskCanceledException
                || exception is TimeoutException
                || exception is WebException webException && NetworkWebExceptionStatuses.Contains(webException.Status);
        }

        // Server returned an html error page instead of given result
        private static bool IsHtmlResponseException(Exception exception)
        {
            // Only a ClientException or an exception whose exact type is Exception is examined;
            // other subclasses are skipped.
            if (!(exception is ClientException) && exception.GetType() != typeof(Exception))
                return false;

            var message = exception.Message;
            if (string.IsNullOrEmpty(message))
                return false;

            // Only the first 1000 characters are scanned, case-insensitively, for an html or
            // doctype tag.
            var head = message.Length <= HtmlSniffLength ? message : message.Substring(0, HtmlSniffLength);
            return head.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0
                || head.IndexOf("<!doctype html", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
