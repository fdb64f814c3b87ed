using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace BelteTro.Tests
{
    /// <summary>
    /// One mail as the SmtpServer package received it: the envelope recipients and the raw message.
    /// </summary>
    public class ReceivedMail
    {
        public List<string> Recipients;
        public string Raw;

        /// <summary>
        /// The header block, with folded lines joined, each line between newlines.
        /// </summary>
        public string Headers
        {
            get { return "\n" + Raw.Substring(0, Raw.IndexOf("\r\n\r\n")).Replace("\r\n ", " ").Replace("\r\n\t", " ").Replace("\r\n", "\n") + "\n"; }
        }
    }

    /// <summary>
    /// The SmtpServer package listening on a free loopback port below 32768, optionally asking for
    /// STARTTLS and login, and keeping every mail it receives. It listens until the test process
    /// ends: the server disposes a store that is IDisposable after each session, so this has no Dispose.
    /// </summary>
    public class TestSmtpServer : MessageStore
    {
        public readonly short Port = FreePort();
        public readonly List<ReceivedMail> Mails = new List<ReceivedMail>();
        public readonly List<string> Logins = new List<string>();
        public X509Certificate2 Certificate;

        public TestSmtpServer(bool secure = false)
        {
            var services = new SmtpServer.ComponentModel.ServiceProvider();
            services.Add(this);
            if (secure)
            {
                using (var key = RSA.Create(2048))
                {
                    var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    using (var made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
                    {
                        Certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
                    }
                }
                services.Add(new DelegatingUserAuthenticator((user, password) =>
                {
                    lock (Logins) Logins.Add(user + ":" + password);
                    return true;
                }));
            }
            var options = new SmtpServerOptionsBuilder().ServerName("localhost").Endpoint(endpoint =>
            {
                endpoint.Endpoint(new IPEndPoint(IPAddress.Loopback, Port));
                if (secure)
                {
                    endpoint.Certificate(Certificate).AuthenticationRequired();
                }
            }).Build();
            _ = new SmtpServer.SmtpServer(options, services).StartAsync(CancellationToken.None);
        }

        /// <summary>
        /// A loopback port that nothing listens on, below 32768 so that it fits mail_item.Port.
        /// </summary>
        public static short FreePort()
        {
            for (int port = new Random().Next(20000, 32000); ; port++)
            {
                try
                {
                    var listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    listener.Stop();
                    return (short)port;
                }
                catch (SocketException)
                {
                }
            }
        }

        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            var mail = new ReceivedMail
            {
                Recipients = transaction.To.Select(to => to.AsAddress()).ToList(),
                Raw = Encoding.UTF8.GetString(buffer.ToArray())
            };
            lock (Mails) Mails.Add(mail);
            return Task.FromResult(SmtpResponse.Ok);
        }
    }
}
