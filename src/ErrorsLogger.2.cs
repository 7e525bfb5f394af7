using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using rensaRen.Web;
using rensaRen.Web.Dto;
using rensaRen.Utils;
using Newtonsoft.Json;
using Environment = System.Environment;

namespace rensaRen
{
    /// <summary>Класс, записывающий ошибки в ходе выполнения программы. Для последующей отправки лога с ошибками разработчику.</summary>
    public static class ErrorsLogger
    {
        /// <summary>Максимальное количество различных ошибок (сообщение + стек), сохраняемых за цикл.
        /// Оставшиеся повторы каждой уже известной ошибки лишь приращивают счётчик.</summary>
        private const int MaxDistinctExceptions = 100;

        /// <summary>Максимальный размер вложения с логом на один отчёт (байт).</summary>
        private const long MaxLogAttachmentSize = 2 * 1024 * 1024;

        /// <summary>Блокировка доступа к котейнерам с ошибками</summary>
        private static readonly object SyncRoot = new object();

        /// <summary>Котейнер с ошибками, предназначенный для отправки разработчику</summary>
        private static readonly ExceptionsStore ExceptionsForMail = new ExceptionsStore();

        /// <summary>Котейнер с ошибками, для показа пользователям</summary>
        private static readonly ExceptionsStore ExceptionsForUser = new ExceptionsStore();

        /// <summary>Список прочих ошибок для вывода пользователю</summary>
        private static readonly List<string> UserErrors = new List<string>();

        private static readonly string NewLine = Environment.NewLine;

        /// <summary>Ограничение времени ожидания отправки дамба разработчику: по прошествии этого интервала
        /// цикл продолжается без ожидания, при этом отправка продолжается в фоне</summary>
        private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(60);

        /// <summary>Предельное время жизни отдельной попытки отправки: по его истечении флаг отправки сбрасывается
        /// даже при неизвестном исходе (зависший SmtpClient), чтобы последующие ошибки не терялись навсегда</summary>
        private static readonly TimeSpan SendMaxLifetime = TimeSpan.FromMinutes(5);

        private static readonly TimeSpan SmtpTimeout = TimeSpan.FromSeconds(30);

        private static bool _isSending;

        /// <summary>
        /// True если содержатся сообщения об ошибках для пользователя
        /// </summary>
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

        /// <summary>Сообщение об ошибке, которое содержит html-теги</summary>
        public static string HtmlExceptionMessage
        {
            get
            {
                lock (SyncRoot)
                {
                    return _htmlExceptionMessage ?? string.Empty;
                }
            }
        }

        /// <summary>Один из сетевых сбоев текущего цикла (любой даже при наличии других исключений).
        /// Нужен для вывода единого сообщения вторичным потокам и для предупреждения в сводке</summary>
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

        private static string _htmlExceptionMessage;
        private static Exception _networkException;

        /// <summary>
        /// Добавление сообщения об ошибке в лист
        /// </summary>
        /// <param name="exception">Объект исключения</param>
        /// <param name="additionalMessage">Дополнительная информация для отправки</param>
        public static void AddException(Exception exception, string additionalMessage = null)
        {
            if (exception != null
                && NetworkErrorUtils.GetProblemKind(exception) == NetworkProblemKind.Connection)
            {
                // Сетевые сбои выборочно не логируются, но один из них запоминается для итогового сообщения пользователю
                lock (SyncRoot)
                {
                    if (_networkException == null)
                        _networkException = exception;
                }
            }

            if (exception == null 
                || string.IsNullOrEmpty(exception.Message)
                || !IsValidForLog(exception))
                return;
            lock (SyncRoot)
            {
                if (exception.Message.ToLower().Contains("<html"))
                    _htmlExceptionMessage = exception.Message;
                else
                {
                    if (!(exception is UnauthorizedAccessException))
                        ExceptionsForMail.Add(exception, additionalMessage);
                    ExceptionsForUser.Add(exception, additionalMessage);
                }
            }
        }

        /// <summary>
        /// Добавление прочих ошибок для пользователя
        /// </summary>
        /// <param name="message">Текст сообщения</param>
        /// <param name="exception">Исключение</param>
        /// <param name="additionalMessage">Дополнительное сообщение</param>
        public static void AddUserError(string message, Exception exception = null, string additionalMessage = null)
        {
            AddException(exception, additionalMessage);
            if (string.IsNullOrWhiteSpace(message)) 
                return;
            lock (SyncRoot)
            {
                if (!UserErrors.Contains(message))
                    UserErrors.Add(message);
            }
        }

        /// <summary>
        /// Получение сообщений для пользователя
        /// </summary>
        public static string GetUserErrorsMessage()
        {
            lock (SyncRoot)
            {
                return string.Join(NewLine, UserErrors);
            }
        }

        /// <summary>
        /// Получение списка исключений для пользователя
        /// </summary>
        public static string GetExceptionsTextForUser()
        {
            lock (SyncRoot)
            {
                return ExceptionsForUser.Count == 0 ? string.Empty : ExceptionsForUser.GetText();
            }
        }

        /// <summary>
        /// Отправляет содержимое котейнера с ошибками <see cref="ExceptionsForMail"/> разработчику
        /// (текст письма + лог AutoUpdater как вложение). Вызов никогда не ожидается дольше <see cref="SendTimeout"/>:
        /// по его истечении цикл продолжается без ожидания и отправка доходит в фоне.
        /// </summary>
        public static async Task SendLogAsync()
        {
            string body;
            lock (SyncRoot)
            {
                if (ExceptionsForMail.Count == 0)
                    return;

                if (_isSending)
                {
                    // Отправка предыдущего отчёта ещё идёт в фоне. Сохранять текущие ошибки нельзя:
                    // их контейнеры очищаются в каждом цикле и копились бы неограниченно. За цикл
                    // фиксируется лишь факт, смысл отчёта несёт уже идущая отправка.
                    ExceptionsForMail.Clear();
                    body = null;
                }
                else
                {
                    body =
                        $"Version: {typeof(ErrorsLogger).Assembly.GetName().Version}{NewLine}" +
                        $"OS Version: {Environment.OSVersion}{NewLine}" +
                        $"User email: {GetUserEmail()}{NewLine}{NewLine}" +
                        "==== Exceptions ====" + NewLine + ExceptionsForMail.GetText();
                    ExceptionsForMail.Clear();
                    _isSending = true;
                }
            }

            if (body == null)
            {
                LocalLogger.Add("Error report skipped: previous send is still in progress");
                return;
            }

            Task<bool> sendTask = TrySendAsync(body);

            // Флаг отправки сбрасывается по исходу задачи либо по истечении общего срока жизни отправки:
            // это снимает блокировку и в случае зависшего SmtpClient, иначе все последующие отчёты
            // терялись бы навсегда. Этот код выполняется всегда, в том числе когда Main не ждёт исхода.
            Task.WhenAny(sendTask, Task.Delay(SendMaxLifetime)).ContinueWith(_ =>
            {
                lock (SyncRoot)
                {
                    _isSending = false;
                }
            }, TaskScheduler.Default);

            Task completed = await Task.WhenAny(sendTask, Task.Delay(SendTimeout));

            if (completed != sendTask)
            {
                LocalLogger.Add($"Error report sending exceeded {SendTimeout.TotalSeconds} s of waiting, continues in background");
                return;
            }

            LocalLogger.Add(sendTask.Result ? "Error report sent" : "Error report was not sent");
        }

        private static async Task<bool> TrySendAsync(string body)
        {
            string attachmentPath = null;
            try
            {
                // Запрос параметров почты через общий ApiClient
                using (ApiClient client = await ApiClient.CreateClientAsync())
                {
                    EmailSettingsDto mailData = await client.GetEmailSettings();
                    if (mailData == null || !mailData.IsAvailable())
                    {
                        LocalLogger.Add("Error report was not sent: mail settings are not available");
                        return false;
                    }

                    var from = new MailAddress(mailData.Address, "AutoUpdater error report");
                    var to = new MailAddress(mailData.Address);

                    using (var m = new MailMessage(from, to))
                    {
                        m.Subject = "AutoUpdater error report";
                        m.Body = body;
                        m.IsBodyHtml = false;

                        // Копия лога как вложение: текст письма может обрезаться сервером,
                        // но вложение доходит целиком. Лог копируется, чтобы его не запирал открытый дескриптор
                        attachmentPath = await CreateLogCopyAsync();
                        if (attachmentPath != null)
                            m.Attachments.Add(new Attachment(attachmentPath));

                        if (mailData.Port == 465)
                        {
                            // Свой клиент: BCL SmtpClient не поддерживает SMTP поверх SSL на порте 465
                            using (var smtps = new SmtpsClient(mailData.Host, mailData.Port, msg => { }))
                            {
                                smtps.Timeout = (int)SmtpTimeout.TotalMilliseconds;
                                await smtps.ConnectAsync();
                                await smtps.AuthenticateAsync(mailData.UserName, mailData.Password);
                                await smtps.SendAsync(m);
                                await smtps.QuitAsync();
                            }
                        }
                        else
                        {
                            // 25 и 587: STARTTLS, BCL держит 587 корректно
                            using (var smtp = new SmtpClient(mailData.Host, mailData.Port))
                            {
                                smtp.Credentials = new NetworkCredential(mailData.UserName, mailData.Password);
                                smtp.EnableSsl = true;
                                smtp.Timeout = (int)SmtpTimeout.TotalMilliseconds;

                                await smtp.SendMailAsync(m);
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                LocalLogger.Add($"ERROR while sending error report: {e}");
                return false;
            }
            finally
            {
                if (attachmentPath != null)
                {
                    try { File.Delete(attachmentPath); }
                    catch
                    {
                        // Временная копия лога не критична
                    }
                }
            }
        }

        /// <summary>
        /// Создаёт копию лога AutoUpdater во временном каталоге, чтобы его можно было
        /// приложить к письму. Лог ограничивается
        /// последними <see cref="MaxLogAttachmentSize"/> байт, чтобы вложение не росло до бесконечности.
        /// При любой ошибке возвращает null: отправка письма не должна падать из-за вложения
        /// </summary>
        private static async Task<string> CreateLogCopyAsync()
        {
            try
            {
                string logFilePath = Path.Combine(UpdaterSettings.UserDataDirectory, "_logs", "AutoUpdater_General.log");
                if (!File.Exists(logFilePath))
                    return null;

                string tmpDir = Path.Combine(UpdaterSettings.TemporaryDirectory, "ErrorReport");
                Directory.CreateDirectory(tmpDir);
                string copyPath = Path.Combine(tmpDir, $"{Guid.NewGuid():N}_{Path.GetFileName(logFilePath)}");

                // FileShare.Read|Write|Delete — лог может быть одновременно открыт на запись
                using (var source = new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var target = new FileStream(copyPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    long skip = source.Length - MaxLogAttachmentSize;
                    if (skip > 0)
                    {
                        source.Position = skip;
                        byte[] marker = Encoding.UTF8.GetBytes(
                            $"[Начало лога не включено в письмо: пропущено {skip} байт из {source.Length}]{NewLine}");
                        await target.WriteAsync(marker, 0, marker.Length);
                    }

                    await source.CopyToAsync(target);
                }

                return copyPath;
            }
            catch (Exception e)
            {
                LocalLogger.Add($"ERROR while preparing log attachment: {e}");
                return null;
            }
        }

        /// <summary>
        /// Очищает приватную переменную, содержащую в себе <see cref="HtmlExceptionMessage"/>
        /// </summary>
        public static void ClearHtmlExceptionMessage()
        {
            lock (SyncRoot)
            {
                _htmlExceptionMessage = string.Empty;
            }
        }

        /// <summary>Очистка листа с ошибками</summary>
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
        /// Проверка, что исключение валидно для отправки в лог
        /// </summary>
        private static bool IsValidForLog(Exception exception)
        {
            if (exception is TaskCanceledException
                || exception is HttpRequestException
                || exception is WebException
                || exception is UriFormatException
                || exception is JsonReaderException
                || exception is SocketException
                || exception.InnerException is SocketException
                || IoErrorUtils.IsUnavailablePath(exception)  // Недоступный путь — не баг пакета
                || IoErrorUtils.IsDiskFull(exception)  // Проблема пользовательского диска/квоты, не баг пакета
                || IoErrorUtils.IsSystemResourcesExhausted(exception)  // Исчерпание ресурсов ОС — системное состояние
                || exception is rensaRen.Web.Models.Exceptions.ClientException clientException && clientException.HttpStatusCode >= 500
                )
                return false;

            if (exception.Message
                .Contains("Failed to communicate with the given AppBar"))
                return false;
            if (exception.Message
                .Contains("Failed to find an AppBar that matched the given criteria"))
                return false;

            if (exception.Message
                .Contains("502 Bad Gateway"))
                return false;

            if (exception.Message.Contains("Попытка произвести недопустимую операцию над параметром реестра, отмеченным для удаления"))
                return false;
            return true;
        }

        private static string GetUserEmail()
        {
            try
            {
                using (var regKey = Registry.CurrentUser.OpenSubKey(@"Software\ModPlus"))
                {
                    return regKey?.GetValue("email")?.ToString() ?? string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>Хранилище ошибок с дедупликацией: одинаковое исключение и дополнительное сообщение
        /// в одном цикле дают одну запись, повторы учитываются счётчиком в её <c>GetForLog()</c>.
        /// Предел числа различных записей защищает от переполнения памяти при лавине разных ошибок</summary>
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

                if (_items.Count >= MaxDistinctExceptions)
                    return;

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
                return _items.Count >= MaxDistinctExceptions
                    ? $"{text}{NewLine}[Достигнут предел {MaxDistinctExceptions} различных ошибок за цикл, остальные не сохранялись]"
                    : text;
            }
        }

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

            public static string GetKey(Exception exception, string additionalMessage)
            {
                return exception.GetType().FullName + "|" + exception.Message + "|" + exception.StackTrace + "|" + additionalMessage;
            }

            public void RegisterRepeat()
            {
                _count++;
                _lastDateTimeUtc = DateTime.UtcNow;
            }

            public string GetForLog()
            {
                var result = new StringBuilder();
                string repeat = _count > 1 ? $" (повторов: {_count}, последний в {_lastDateTimeUtc:HH:mm:ss} UTC)" : string.Empty;
                result.AppendLine($"UTC: {_dateTimeUtc}{repeat}: {_exception}");
                if (!string.IsNullOrEmpty(_additionalMessage))
                    result.AppendLine($"Additional message: {_additionalMessage}");
                return result.ToString();
            }
        }
    }
}
