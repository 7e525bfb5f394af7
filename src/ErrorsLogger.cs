/*
 * Collects exceptions and user-facing messages from the updater into two deduplicating stores and
 * a message list, all guarded by one lock, and later turns the mail store into a plain-text
 * report. AddException routes each exception: connection failures are remembered once as
 * NetworkException, out-of-memory cases are either dropped or annotated with a memory snapshot,
 * filtered kinds are ignored, HTML responses only replace the HTML message, and the rest go to the
 * user store and, unless access-denied, to the mail store. SendLogAsync builds the report from the
 * mail store, empties it and sends it by SMTP on a background task. A busy flag stops sends from
 * overlapping. Clear resets the collected state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using mp.Core.Diagnostics;
using rensaRen.Utils;
using rensaRen.Web;
using rensaRen.Web.Dto;
using rensaRen.Web.Models.Exceptions;
using Newtonsoft.Json;

namespace rensaRen
{
    public static class ErrorsLogger
    {
        /// <summary>
        /// Single lock for all mutable static state below, including both stores, whose List and
        /// Dictionary have no locking of their own.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Exceptions for the e-mail report; emptied each time a report body is built or a send is
        /// skipped.
        /// </summary>
        private static readonly ExceptionsStore ExceptionsForMail = new ExceptionsStore();
        /// <summary>
        /// Exceptions shown to the user; unlike the mail store it also keeps
        /// UnauthorizedAccessException, and only Clear empties it.
        /// </summary>
        private static readonly ExceptionsStore ExceptionsForUser = new ExceptionsStore();
        /// <summary>
        /// Distinct user messages in first-seen order, compared as exact strings.
        /// </summary>
        private static readonly List<string> UserErrors = new List<string>();
        private static readonly string NewLine = Environment.NewLine;

        // Maximum number of distinct exceptions per collection in one cycle
        private const int MaxDistinctExceptions = 100;

        // Maximum size of the log copy attached to the report
        private const long MaxLogAttachmentSize = 2 * 1024 * 1024;

        // Timeout of the whole sending operation, sending left in background after this timeout
        private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(60);

        // Hard limit of sending lifetime, to prevent stuck sending forever
        private static readonly TimeSpan SendMaxLifetime = TimeSpan.FromMinutes(5);

        // Timeout of a single SMTP operation
        private static readonly TimeSpan SmtpTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Message of the last exception recognised as an HTML response; such exceptions never
        /// enter either store.
        /// </summary>
        private static string _htmlExceptionMessage;
        /// <summary>
        /// First connection-kind exception since the last Clear; later ones do not replace it.
        /// </summary>
        private static Exception _networkException;
        /// <summary>
        /// True from the moment a report body is built until the send finishes or SendMaxLifetime
        /// elapses; while it is set, new report requests discard their queued exceptions.
        /// </summary>
        private static bool _isSending;

        public static bool HasUserErrors
        {
            get
            {
                lock (SyncRoot)
                {
                    return UserErrors.Count > 0;
                }
            }
        }

        public static string HtmlExceptionMessage
        {
            get
            {
                lock (SyncRoot)
                {
                    // Returns an empty string, never null, before any HTML error has been stored.
                    return _htmlExceptionMessage ?? string.Empty;
                }
            }
        }

        public static Exception NetworkException
        {
            get
            {
                lock (SyncRoot)
                {
                    return _networkException;
                }
            }
        }

        public static void AddException(Exception exception, string additionalMessage = null)
        {
            // Checked before the filters below, so NetworkException is set whether or not those
            // filters later drop the exception.
            if (exception != null && NetworkErrorUtils.GetProblemKind(exception) == NetworkProblemKind.Connection)
            {
                lock (SyncRoot)
                {
                    if (_networkException == null)
                    {
                        _networkException = exception;
                    }
                }
            }

            // Out-of-memory anywhere in the inner or aggregate chain is handled first: a true
            // result drops the exception, otherwise additionalMessage now carries the memory
            // snapshot and routing continues.
            if (exception != null && IsOutOfMemory(exception, 0))
            {
                if (HandleOutOfMemory(exception, ref additionalMessage))
                {
                    return;
                }
            }

            // Exceptions without a message are dropped, as are the kinds rejected by
            // IsValidForLog.
            if (exception == null || string.IsNullOrEmpty(exception.Message) || !IsValidForLog(exception))
            {
                return;
            }

            lock (SyncRoot)
            {
                // && binds tighter than ||, so this reads as an HTML ClientException, or any
                // exception whose message contains "<html" in any letter case; the last such
                // message wins.
                if (exception is ClientException clientException
                    && clientException.IsHtmlResponse
                    || exception.Message.ToLower().Contains("<html"))
                {
                    _htmlExceptionMessage = exception.Message;

                    return;
                }

                // Do not include in email report
                if (!(exception is UnauthorizedAccessException))
                {
                    ExceptionsForMail.Add(exception, additionalMessage);
                }

                // Each store deduplicates on its own by type, message, stack trace and additional
                // message.
                ExceptionsForUser.Add(exception, additionalMessage);
            }
        }

        public static void AddUserError(string message, Exception exception = null, string additionalMessage = null)
        {
            // The exception goes through the full routing of AddException even when message is
            // empty; a null exception is ignored there.
            AddException(exception, additionalMessage);

            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            lock (SyncRoot)
            {
                if (!UserErrors.Contains(message))
                {
                    UserErrors.Add(message);
                }
            }
        }

        public static string GetUserErrorsMessage()
        {
            lock (SyncRoot)
            {
                // Empty string when there are no messages, otherwise one message per line.
                return string.Join(NewLine, UserErrors);
            }
        }

        public static string GetExceptionsTextForUser()
        {
            lock (SyncRoot)
            {
                // Unlike SendLogAsync this does not empty the store, so repeated calls return the
                // same text.
                return ExceptionsForUser.Count == 0 ? string.Empty : ExceptionsForUser.GetText();
            }
        }

        /// <summary>
        /// Returns at once when nothing is queued for mail. The body is built and the store emptied
        /// under the lock, so exceptions added afterwards go into the next report; the caller's
        /// await ends after at most SendTimeout even if sending continues.
        /// </summary>
        public static async Task SendLogAsync()
        {
            string body;
            lock (SyncRoot)
            {
                if (ExceptionsForMail.Count == 0)
                {
                    return;
                }

                // Another send is still running: the queued exceptions are discarded rather than
                // kept, so they appear in no later report.
                if (_isSending)
                {
                    ExceptionsForMail.Clear();
                    body = null;
                }
                else
                {
                    // Header with assembly version, OS and the e-mail read from the registry,
                    // followed by every distinct exception in the store.
                    body = $"Version: {typeof(ErrorsLogger).Assembly.GetName().Version}{NewLine}" +
                        $"OS Version: {Environment.OSVersion}{NewLine}" +
                        $"User email: {GetUserEmail()}{NewLine}{NewLine}" +
                        $"==== Exceptions ===={NewLine}" +
                        ExceptionsForMail.GetText();

                    ExceptionsForMail.Clear();
                    // Set in the same lock as the emptiness check, so two concurrent callers
                    // cannot both start a send.
                    _isSending = true;
                }
            }

            if (body == null)
            {
                LocalLogger.Add("Error report skipped: previous send is still in progress");
                return;
            }

            // Sending may hang (server is down, network lost, TCP timeout), so it never blocks the caller
            Task<bool> sendTask = TrySendAsync(body);

            // Release the slot after the sending actually finished or after the hard limit,
            // so an abandoned and hung sending does not block further error reports forever
            Task.WhenAny(sendTask, Task.Delay(SendMaxLifetime))
                .ContinueWith(completedTask =>
                {
                    // Runs after whichever finishes first; e.g. a send hung for six minutes frees
                    // the slot at minute five, so a new report may start while the old one is
                    // still pending.
                    lock (SyncRoot)
                    {
                        _isSending = false;
                    }
                }, TaskScheduler.Default);

            // Example: a send taking 90 s lets the 60 s delay win, so completed is false and the
            // method returns while TrySendAsync keeps running; its result is then never logged
            // here.
            bool completed = await Task.WhenAny(sendTask, Task.Delay(SendTimeout)) == sendTask;

            if (!completed)
            {
                LocalLogger.Add($"Error report sending exceeded {SendTimeout.TotalSeconds} s of waiting, continues in background");
                return;
            }

            // Result does not block because sendTask has already completed.
            LocalLogger.Add(sendTask.Result ? "Error report sent" : "Error report was not sent");
        }

        /// <summary>
        /// Returns true only when the whole SMTP exchange succeeded; every failure, including
        /// missing settings, is logged locally and returned as false instead of thrown, so the
        /// background task in SendLogAsync does not fault.
        /// </summary>
        private static async Task<bool> TrySendAsync(string body)
        {
            string attachmentPath = null;

            try
            {
                using (var client = await ApiClient.CreateClientAsync())
                {
                    // Host, port, credentials and address come from the server API and are fetched
                    // on every send.
                    EmailSettingsDto mailData = await client.GetEmailSettings();
                    if (mailData == null || !mailData.IsAvailable())
                    {
                        LocalLogger.Add("Error report was not sent: mail settings are not available");
                        return false;
                    }

                    // The report is sent from the configured address to that same address.
                    var from = new MailAddress(mailData.Address, "AutoUpdater error report");
                    var to = new MailAddress(mailData.Address);
                    using (var m = new MailMessage(from, to))
                    {
                        m.Subject = "AutoUpdater error report";
                        m.Body = body;
                        m.IsBodyHtml = false;

                        // The log copy is made only after the settings check passes; null means no
                        // log or a failed copy, and the mail then goes without an attachment.
                        attachmentPath = await CreateLogCopyAsync();
                        if (attachmentPath != null)
                        {
                            m.Attachments.Add(new Attachment(attachmentPath));
                        }

                        // Port 465 uses implicit TLS, which SmtpClient does not support, so a
                        // separate client is used there; every other port goes through SmtpClient.
                        if (mailData.Port == 465)
                        {
                            // Port 465, use custom SMTPS client
                            using var smtps = new SmtpsClient(mailData.Host, mailData.Port, _ => { });

                            // 30000 ms, applied to each SMTP operation rather than to the whole
                            // send.
                            smtps.Timeout = (int)SmtpTimeout.TotalMilliseconds;
                            await smtps.ConnectAsync();
                            await smtps.AuthenticateAsync(mailData.UserName, mailData.Password);
                            await smtps.SendAsync(m);
                            await smtps.QuitAsync();
                        }
                        else
                        {
                            using var smtp = new SmtpClient(mailData.Host, mailData.Port);
                            smtp.Credentials = new System.Net.NetworkCredential(mailData.UserName, mailData.Password);
                            // With EnableSsl, SmtpClient upgrades the connection through STARTTLS.
                            smtp.EnableSsl = true;
                            smtp.Timeout = (int)SmtpTimeout.TotalMilliseconds;
                            await smtp.SendMailAsync(m);
                        }
                    }
                }

                return true;
            }
            catch (Exception exception)
            {
                LocalLogger.Add($"ERROR while sending error report: {exception}");
                return false;
            }
            finally
            {
                // Runs on every path after the using blocks have disposed the message and with it
                // the attachment stream, so the temporary copy can be deleted; a failed delete is
                // ignored.
                if (attachmentPath != null)
                {
                    try
                    {
                        File.Delete(attachmentPath);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Copies the general log into a uniquely named temporary file and returns its path, or
        /// null when the log is absent or any step fails.
        /// </summary>
        private static async Task<string> CreateLogCopyAsync()
        {
            try
            {
                string sourcePath = Path.Combine(
                    UpdaterSettings.UserDataDirectory,
                    "_logs",
                    "AutoUpdater_General.log");

                if (!File.Exists(sourcePath))
                {
                    return null;
                }

                string tempDirectory = Path.Combine(UpdaterSettings.TemporaryDirectory, "ErrorReport");
                Directory.CreateDirectory(tempDirectory);

                // The GUID prefix keeps concurrent or leftover copies from colliding.
                string attachmentName = $"{Guid.NewGuid():N}_{new FileInfo(sourcePath).Name}";
                string copyPath = Path.Combine(tempDirectory, attachmentName);
                // Sharing ReadWrite and Delete lets the copy run while the log file is still open
                // for writing elsewhere.
                using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var target = new FileStream(copyPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // Example: a 5 MB log gives skipBytes = 5242880 - 2097152 = 3145728, so only
                    // the last 2 MB follow a marker line; a log of 2 MB or less gives skipBytes <=
                    // 0 and is copied whole.
                    long skipBytes = source.Length - MaxLogAttachmentSize;
                    if (skipBytes > 0)
                    {
                        // Attach only the tail of the log, marking the truncated beginning
                        source.Position = skipBytes;
                        byte[] marker = Encoding.UTF8.GetBytes(
                            $"[Начало лога не включено в письмо: пропущено {skipBytes} байт из {source.Length}]{NewLine}");
                        // The marker comes before the tail, so a truncated attachment is slightly
                        // larger than MaxLogAttachmentSize.
                        await target.WriteAsync(marker, 0, marker.Length);
                    }

                    await source.CopyToAsync(target);
                }

                return copyPath;
            }
            catch (Exception exception)
            {
                LocalLogger.Add($"ERROR while preparing log attachment: {exception}");
                return null;
            }
        }

        public static void ClearHtmlExceptionMessage()
        {
            lock (SyncRoot)
            {
                // Sets empty rather than null; the getter returns empty for both.
                _htmlExceptionMessage = string.Empty;
            }
        }

        /// <summary>
        /// Resets everything collected except _isSending, so it neither interrupts nor unblocks a
        /// send in progress.
        /// </summary>
        public static void Clear()
        {
            lock (SyncRoot)
            {
                ExceptionsForMail.Clear();
                ExceptionsForUser.Clear();
                UserErrors.Clear();
                _htmlExceptionMessage = string.Empty;
                _networkException = null;
            }
        }

        /// <summary>
        /// Any failure while capturing the snapshot is only logged, and false lets AddException
        /// process the exception as usual.
        /// </summary>
        private static bool HandleOutOfMemory(Exception exception, ref string additionalMessage)
        {
            try
            {
                return HandleOutOfMemoryCore(exception, ref additionalMessage);
            }
            catch (Exception error)
            {
                LocalLogger.Add($"ERROR while handling OutOfMemoryException: {error.GetType().Name}: {error.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns true when the exception should be dropped: if process memory is not excessive it
        /// is only logged locally, throttled under a fixed key. Otherwise the snapshot text is
        /// appended to additionalMessage, after a line break when one exists, and false lets
        /// AddException store it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool HandleOutOfMemoryCore(Exception exception, ref string additionalMessage)
        {
            var snapshot = MemorySnapshot.Capture();

            if (!snapshot.IsProcessMemoryExcessive)
            {
                LocalLogger.AddThrottled(
                    "errorslogger:out-of-memory",
                    $"OutOfMemoryException, not sent: process memory is below the threshold " +
                    $"(1024 MB). Memory: {snapshot}{NewLine}{exception}");
                return true;
            }

            additionalMessage = string.IsNullOrEmpty(additionalMessage)
                ? $"Memory at the moment of exception: {snapshot}"
                : $"{additionalMessage}{NewLine}Memory at the moment of exception: {snapshot}";

            return false;
        }

        /// <summary>
        /// Searches the inner-exception chain and every branch of an AggregateException; past depth
        /// 16 the search gives up and returns false.
        /// </summary>
        private static bool IsOutOfMemory(Exception exception, int depth)
        {
            if (exception == null || depth > 16)
            {
                return false;
            }

            if (exception is OutOfMemoryException)
            {
                return true;
            }

            if (exception is AggregateException aggregate)
            {
                return aggregate.InnerExceptions.Any(e => IsOutOfMemory(e, depth + 1));
            }

            return IsOutOfMemory(exception.InnerException, depth + 1);
        }

        /// <summary>
        /// Returns false for exceptions the report ignores: cancellations, network, URI and JSON
        /// errors, socket errors at the top or one level down, unfixable I/O conditions,
        /// server-side 5xx responses and a few known messages.
        /// </summary>
        private static bool IsValidForLog(Exception exception)
        {
            if (exception is TaskCanceledException
                || exception is HttpRequestException
                || exception is WebException
                || exception is UriFormatException
                || exception is JsonReaderException
                || exception is SocketException
                || exception.InnerException is SocketException)
            {
                return false;
            }

            // The user has no way to fix these problems (the path disappeared, the disk is full,
            // or the system resources are exhausted), so they are not sent either
            if (IoErrorUtils.IsUnavailablePath(exception)
                || IoErrorUtils.IsDiskFull(exception)
                || IoErrorUtils.IsSystemResourcesExhausted(exception))
            {
                return false;
            }

            // Property pattern: any ClientException whose HttpStatusCode is 500 or above, e.g.
            // 503.
            if (exception is ClientException { HttpStatusCode: >= 500 })
            {
                return false;
            }

            if (exception.Message.Contains("Failed to communicate with the given AppBar"))
            {
                return false;
            }

            if (exception.Message.Contains("Failed to find an AppBar that matched the given criteria"))
            {
                return false;
            }

            if (exception.Message.Contains("502 Bad Gateway"))
            {
                return false;
            }

            if (exception.Message.Contains("Попытка произвести недопустимую операцию над параметром реестра, отмеченным для удаления"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the e-mail value under the current user's registry key for the report header; a
        /// missing key or value, or any access error, yields an empty string.
        /// </summary>
        private static string GetUserEmail()
        {
            try
            {
                using (var rk = Registry.CurrentUser.OpenSubKey(@"Software\LanleTro"))
                {
                    return rk?.GetValue("email")?.ToString() ?? string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Deduplicating list of exceptions: _items keeps first-seen order for output, and _index
        /// maps each key to the same entry so repeats are counted. Callers hold SyncRoot.
        /// </summary>
        private sealed class ExceptionsStore
        {
            private readonly List<ExceptionInfo> _items = new List<ExceptionInfo>();
            private readonly Dictionary<string, ExceptionInfo> _index = new Dictionary<string, ExceptionInfo>(StringComparer.Ordinal);

            public int Count => _items.Count;

            public void Add(Exception exception, string additionalMessage)
            {
                string key = ExceptionInfo.GetKey(exception, additionalMessage);
                if (_index.TryGetValue(key, out ExceptionInfo existing))
                {
                    existing.RegisterRepeat();
                    return;
                }

                // Example: with 100 distinct entries a new distinct exception is dropped, but
                // repeats of stored ones are still counted because that check comes first.
                if (_items.Count >= MaxDistinctExceptions)
                {
                    // Limit is reached, skip new distinct exceptions
                    return;
                }

                var info = new ExceptionInfo(exception, additionalMessage);
                _items.Add(info);
                _index.Add(key, info);
            }

            public void Clear()
            {
                _items.Clear();
                _index.Clear();
            }

            public string GetText()
            {
                string text = string.Join(NewLine, _items.Select(i => i.GetForLog()));
                // Count never exceeds the limit, so the note is appended once it reaches 100
                // entries, whether or not any exception was actually dropped.
                if (_items.Count >= MaxDistinctExceptions)
                {
                    text += $"{NewLine}[Достигнут предел {MaxDistinctExceptions} различных ошибок за цикл, остальные не сохранялись]";
                }

                return text;
            }
        }

        /// <summary>
        /// One distinct exception with the time it was first seen, the time of its last repeat and
        /// how many times it occurred.
        /// </summary>
        private sealed class ExceptionInfo
        {
            private readonly DateTime _dateTimeUtc;
            private readonly Exception _exception;
            private readonly string _additionalMessage;
            private DateTime _lastDateTimeUtc;
            private int _count;

            public ExceptionInfo(Exception exception, string additionalMessage)
            {
                _dateTimeUtc = DateTime.UtcNow;
                _lastDateTimeUtc = _dateTimeUtc;
                _exception = exception;
                _additionalMessage = additionalMessage;
                _count = 1;
            }

            /// <summary>
            /// Two exceptions count as the same only when type, message, stack trace and additional
            /// message all match; a null stack trace or message adds an empty segment to the key.
            /// </summary>
            public static string GetKey(Exception exception, string additionalMessage)
            {
                return $"{exception.GetType().FullName}|{exception.Message}|{exception.StackTrace}|{additionalMessage}";
            }

            public void RegisterRepeat()
            {
                _count++;
                _lastDateTimeUtc = DateTime.UtcNow;
            }

            public string GetForLog()
            {
                var builder = new StringBuilder();
                // Repeat suffix only when the count exceeds one; e.g. three occurrences show 3 and
                // the UTC time of the last one.
                string repeats = _count > 1 ? $" (повторов: {_count}, последний в {_lastDateTimeUtc:HH:mm:ss} UTC)" : string.Empty;
                // Exception.ToString includes the type, message, inner exceptions and stack trace.
                builder.AppendLine($"UTC: {_dateTimeUtc}{repeats}: {_exception}");
                if (!string.IsNullOrEmpty(_additionalMessage))
                {
                    builder.AppendLine($"Additional message: {_additionalMessage}");
                }

                return builder.ToString();
            }
        }
    }
}
