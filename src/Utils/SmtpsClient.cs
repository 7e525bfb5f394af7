namespace rensaRen.Utils
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Mail;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// Прямой SMTP-клиент с неявным TLS (порт 465), который не поддерживает <see cref="SmtpClient"/>
    /// </summary>
    internal sealed class SmtpsClient : IDisposable
    {
        private readonly string _host;
        private readonly int _port;
        private readonly Action<string> _log;
        private TcpClient _tcpClient;
        private SslStream _stream;
        private StreamReader _reader;
        private string _ehloReply = string.Empty;

        /// <summary>
        /// Создает клиент
        /// </summary>
        /// <param name="host">Сервер SMTP</param>
        /// <param name="port">Порт</param>
        /// <param name="log">Запись строк обмена с сервером</param>
        public SmtpsClient(string host, int port, Action<string> log)
        {
            _host = host;
            _port = port;
            _log = log;
        }

        /// <summary>
        /// Время ожидания каждой операции в миллисекундах
        /// </summary>
        public int Timeout { get; set; } = 100000;

        /// <summary>
        /// Подключение, TLS-рукопожатие, приветствие сервера и EHLO
        /// </summary>
        public async Task ConnectAsync()
        {
            _tcpClient = new TcpClient();
            await WithTimeout(_tcpClient.ConnectAsync(_host, _port));
            _stream = new SslStream(_tcpClient.GetStream());
            await WithTimeout(_stream.AuthenticateAsClientAsync(_host));
            _reader = new StreamReader(_stream, Encoding.ASCII);

            await ReadReplyAsync(220);
            _ehloReply = await CommandAsync("EHLO " + Dns.GetHostName(), 250);
        }

        /// <summary>
        /// Вход: AUTH LOGIN, если сервер его объявил, иначе AUTH PLAIN
        /// </summary>
        /// <param name="userName">Имя пользователя</param>
        /// <param name="password">Пароль</param>
        public async Task AuthenticateAsync(string userName, string password)
        {
            var authLine = _ehloReply.Split('\n').FirstOrDefault(l => l.Length > 4 && l.Substring(4).StartsWith("AUTH", StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
            if (authLine.ToUpperInvariant().Split(' ', '=').Contains("LOGIN"))
            {
                await CommandAsync("AUTH LOGIN", 334);
                await CommandAsync(ToBase64(userName), 334, "<user name>");
                await CommandAsync(ToBase64(password), 235, "<password>");
            }
            else
            {
                await CommandAsync("AUTH PLAIN " + ToBase64("\0" + userName + "\0" + password), 235, "AUTH PLAIN <credentials>");
            }
        }

        /// <summary>
        /// Отправка письма: MAIL FROM, RCPT TO, DATA с текстом от <see cref="MimeBuilder"/>
        /// </summary>
        /// <param name="message">Сообщение</param>
        public async Task SendAsync(MailMessage message)
        {
            await CommandAsync("MAIL FROM:<" + message.From.Address + ">", 250);
            foreach (var address in message.To.Concat(message.CC).Concat(message.Bcc))
                await CommandAsync("RCPT TO:<" + address.Address + ">", 250, otherCode: 251);

            await CommandAsync("DATA", 354);

            // MimeBuilder уже удваивает ведущие точки строк, здесь добавляется только конец данных
            await CommandAsync(MimeBuilder.Build(message) + "\r\n.", 250, "<message>");
        }

        /// <summary>
        /// Завершение сеанса
        /// </summary>
        public async Task QuitAsync()
        {
            await CommandAsync("QUIT", 221);
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            _reader?.Dispose();
            _stream?.Dispose();
            _tcpClient?.Close();
        }

        private async Task<string> CommandAsync(string command, int expectedCode, string logText = null, int otherCode = 0)
        {
            _log?.Invoke("C: " + (logText ?? command));
            var bytes = Encoding.UTF8.GetBytes(command + "\r\n");
            await WithTimeout(_stream.WriteAsync(bytes, 0, bytes.Length));
            return await ReadReplyAsync(expectedCode, otherCode);
        }

        /// <summary>
        /// Чтение ответа (в том числе многострочного); код, отличный от ожидаемого, дает <see cref="SmtpException"/>
        /// </summary>
        private async Task<string> ReadReplyAsync(int expectedCode, int otherCode = 0)
        {
            var reply = new StringBuilder();
            string line;
            do
            {
                line = await WithTimeout(_reader.ReadLineAsync())
                       ?? throw new SmtpException("Connection closed by the server");
                _log?.Invoke("S: " + line);
                reply.Append(line).Append('\n');
            }
            while (line.Length > 3 && line[3] == '-');

            if (!int.TryParse(line.Length >= 3 ? line.Substring(0, 3) : line, out var code)
                || (code != expectedCode && code != otherCode))
                throw new SmtpException((SmtpStatusCode)code, reply.ToString().TrimEnd());

            return reply.ToString();
        }

        private async Task WithTimeout(Task task)
        {
            if (await Task.WhenAny(task, Task.Delay(Timeout)) != task)
                throw new TimeoutException($"SMTP operation timed out ({Timeout} ms)");
            await task;
        }

        private async Task<T> WithTimeout<T>(Task<T> task)
        {
            await WithTimeout((Task)task);
            return task.Result;
        }

        private static string ToBase64(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
    }
}
