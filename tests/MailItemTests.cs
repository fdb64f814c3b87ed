/*
 * Runs mail_item end to end against a live loopback SMTP server. NewMail points a fresh mail_item
 * at a new TestSmtpServer, and each test then sets properties, recipients, receipts or attachments
 * before calling Send. The assertions check what the server stored: the envelope recipients and
 * the raw message. Header checks wrap the expected text in "\n" so that it must match a whole
 * unfolded line. Each server keeps its mails in arrival order, so server.Mails[n] is the n-th send
 * to that server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace BelteTro.Tests
{
    /// <summary>
    /// Each test fills a real mail_item and sends it to the SmtpServer package on loopback.
    /// </summary>
    public class MailItemTests
    {
        /// <summary>
        /// Sets only host, port and sender, and adds no recipient; each test adds its own
        /// recipients before sending.
        /// </summary>
        private static mail_item NewMail(TestSmtpServer server)
        {
            var mail = new mail_item();
            mail.Host = "127.0.0.1";
            mail.Port = server.Port;
            mail.From = "sender@example.com";
            return mail;
        }

        /// <summary>
        /// Passes Error_Message as the assertion message, so a failed send reports mail_item's own
        /// reason. Assert.Single also fails if the server holds zero mails or more than one, so
        /// this helper fits only the first send to a server.
        /// </summary>
        private static ReceivedMail SendOne(mail_item mail, TestSmtpServer server)
        {
            Assert.True(mail.Send(), mail.Error_Message);
            return Assert.Single(server.Mails);
        }

        [Fact]
        public void Send_DeliversFromReplyToSubjectHtmlBodyAndHighPriority()
        {
            var server = new TestSmtpServer();
            var mail = NewMail(server);
            mail.From = "sender@example.com \\ The Sender";
            mail.ReplyTo = "reply@example.com";
            mail.Subject = "Hello";
            mail.Body = "<b>Hi</b>";
            mail.HtmlBody = true;
            // Priority 2 is expected to give "Importance: high". The theory below covers 0, which
            // gives low, and 1, which gives no header.
            mail.Priority = 2;
            mail.Add_To("to@example.com");

            var received = SendOne(mail, server);
            Assert.Equal(new[] { "to@example.com" }, received.Recipients);
            Assert.Contains("\nFrom: \"The Sender\" <sender@example.com>\n", received.Headers);
            Assert.Contains("\nReply-To: reply@example.com\n", received.Headers);
            Assert.Contains("\nSubject: Hello\n", received.Headers);
            Assert.Contains("\nImportance: high\n", received.Headers);
            Assert.Contains("Content-Type: text/html", received.Raw);
            Assert.Contains("<b>Hi</b>", received.Raw);
        }

        [Theory]
        [InlineData(0, "\nImportance: low\n")]
        [InlineData(1, null)]
        public void Send_PlainFromTextBodyAndLowOrNormalPriority(short priority, string importance)
        {
            var server = new TestSmtpServer();
            var mail = NewMail(server);
            mail.Body = "plain text";
            mail.Priority = priority;
            mail.Add_To("to@example.com");

            var received = SendOne(mail, server);
            Assert.Contains("\nFrom: sender@example.com\n", received.Headers);
            Assert.Contains("Content-Type: text/plain", received.Raw);
            if (importance == null)
            {
                Assert.DoesNotContain("Importance:", received.Headers);
            }
            else
            {
                Assert.Contains(importance, received.Headers);
            }
        }

        [Fact]
        public void Send_WithSslAndLogin_ReachesServerThatRequiresStartTlsAndAuth()
        {
            var server = new TestSmtpServer(true);
            // This callback is process-wide and stays set after the test. It accepts only this
            // server's self-signed certificate, matched by hash.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                certificate.GetCertHashString() == server.Certificate.GetCertHashString();
            var mail = NewMail(server);
            mail.SSL = true;
            mail.User = "mailer";
            mail.PassWord = "secret";
            mail.Add_To("to@example.com");

            SendOne(mail, server);
            // The authenticator records "user:password" for each login. Exact equality therefore
            // proves exactly one login, made with these credentials.
            Assert.Equal(new[] { "mailer:secret" }, server.Logins);
        }

        [Fact]
        public void Add_ToCcAndBcc_FillHeadersAndEnvelope()
        {
            var server = new TestSmtpServer();
            var mail = NewMail(server);
            Assert.True(mail.Add_To("a@example.com\\Ann"));
            Assert.True(mail.Add_To("b@example.com"));
            Assert.True(mail.Add_CC("c@example.com \\ Cee"));
            Assert.True(mail.Add_CC("e@example.com"));
            Assert.True(mail.Add_BCC("d@example.com\\Dee"));
            Assert.True(mail.Add_BCC("f@example.com"));

            var received = SendOne(mail, server);
            // The recipients are sorted because only the set of recipients is asserted, not its
            // order. BCC addresses d and f must reach the envelope but must not appear anywhere in
            // the raw message.
            Assert.Equal(new[] { "a@example.com", "b@example.com", "c@example.com", "d@example.com", "e@example.com", "f@example.com" },
                received.Recipients.OrderBy(r => r));
            // Names are quoted and entries are joined with ", ". This works whether or not the
            // input had spaces around the backslash.
            Assert.Contains("\nTo: \"Ann\" <a@example.com>, b@example.com\n", received.Headers);
            Assert.Contains("\nCc: \"Cee\" <c@example.com>, e@example.com\n", received.Headers);
            Assert.DoesNotContain("d@example.com", received.Raw);
            Assert.DoesNotContain("f@example.com", received.Raw);
        }

        [Fact]
        public void Add_EmptyAddsNothingAndMalformedReturnsFalseWithError()
        {
            var server = new TestSmtpServer();
            // Kinds 0, 1 and 2 select Add_To, Add_CC and Add_BCC. One server is shared across the
            // loop, so server.Mails[kind] is the mail sent in that iteration.
            for (int kind = 0; kind < 3; kind++)
            {
                var mail = NewMail(server);
                Func<string, bool> add = kind == 0 ? mail.Add_To : kind == 1 ? (Func<string, bool>)mail.Add_CC : mail.Add_BCC;
                // An empty string counts as success, adds no one and leaves "No Error" in place. A
                // malformed address returns false and replaces the message, with or without a name
                // part.
                Assert.True(add(""));
                Assert.Equal("No Error", mail.Error_Message);
                Assert.False(add("not an address"));
                Assert.NotEqual("No Error", mail.Error_Message);
                Assert.False(add("not an address\\Name"));

                Assert.True(add("x@example.com"));
                Assert.True(mail.Send(), mail.Error_Message);
                Assert.Equal(new[] { "x@example.com" }, server.Mails[kind].Recipients);
            }
        }

        [Fact]
        public void Attach_FilesArriveWithNameAndContent()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "first.txt"), "one");
            File.WriteAllText(Path.Combine(folder, "second.csv"), "two,2");
            var server = new TestSmtpServer();
            var mail = NewMail(server);
            mail.Add_To("to@example.com");
            Assert.True(mail.Attach(Path.Combine(folder, "first.txt")));
            Assert.True(mail.Attach(Path.Combine(folder, "second.csv")));
            // A missing file makes Attach return false and puts the file name in the error. The
            // check further down shows that nothing of it is sent.
            Assert.False(mail.Attach(Path.Combine(folder, "missing.txt")));
            Assert.Contains("missing.txt", mail.Error_Message);

            var received = SendOne(mail, server);
            Assert.Contains("name=first.txt\r\n", received.Raw);
            // Content is base64 on its own CRLF-bounded line; for example, "one" encodes to
            // "b25l".
            Assert.Contains("\r\n" + Convert.ToBase64String(Encoding.ASCII.GetBytes("one")) + "\r\n", received.Raw);
            Assert.Contains("name=second.csv\r\n", received.Raw);
            Assert.Contains("\r\n" + Convert.ToBase64String(Encoding.ASCII.GetBytes("two,2")) + "\r\n", received.Raw);
            Assert.DoesNotContain("missing.txt", received.Raw);
        }

        [Fact]
        public void SetReceipts_AddHeadersAndEmptyAddsNone()
        {
            var server = new TestSmtpServer();
            var mail = NewMail(server);
            mail.Add_To("to@example.com");
            Assert.True(mail.Set_ReceiveReceipt("receive@example.com"));
            Assert.True(mail.Set_ReadReceipt("read@example.com"));
            var received = SendOne(mail, server);
            Assert.Contains("\nDisposition-Notification-To: receive@example.com\n", received.Headers);
            Assert.Contains("\nRead-Receipt-To: read@example.com\n", received.Headers);

            mail = NewMail(server);
            mail.Add_To("to@example.com");
            Assert.True(mail.Set_ReceiveReceipt(""));
            Assert.True(mail.Set_ReadReceipt(""));
            Assert.True(mail.Send(), mail.Error_Message);
            // This is the second send to this server, so it is index 1. The text "Receipt-To:"
            // would also match Read-Receipt-To.
            Assert.DoesNotContain("Receipt-To:", server.Mails[1].Headers);
            Assert.DoesNotContain("Disposition-Notification-To:", server.Mails[1].Headers);
        }

        [Fact]
        public void Clear_ResetsPropertiesAndTheNextMailCarriesNothingEarlier()
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "first.txt");
            File.WriteAllText(file, "one");
            var server = new TestSmtpServer();
            var mail = NewMail(server);
            mail.ReplyTo = "reply@example.com";
            mail.Subject = "First";
            mail.Body = "one";
            mail.HtmlBody = true;
            mail.Priority = 2;
            mail.Add_To("a@example.com");
            mail.Add_CC("c@example.com");
            mail.Add_BCC("d@example.com");
            mail.Set_ReceiveReceipt("receive@example.com");
            mail.Set_ReadReceipt("read@example.com");
            mail.Attach(file);
            SendOne(mail, server);
            // Credentials, SSL and a failed Attach are set after the send. That way Clear must
            // reset these too, including the error message the failed Attach leaves.
            mail.User = "mailer";
            mail.PassWord = "secret";
            mail.SSL = true;
            Assert.False(mail.Attach(file + ".missing"));

            Assert.True(mail.Clear());
            // Port and Priority are cast to short because boxed values are compared, and a boxed
            // int 25 would not equal a boxed short 25. The expected defaults are Port 25, Priority
            // 1 and "No Error".
            Assert.Equal(new object[] { "", "", "", "", false, "", (short)25, "", "", (short)1, false, "No Error" },
                new object[] { mail.From, mail.ReplyTo, mail.Subject, mail.Body, mail.HtmlBody, mail.Host, mail.Port,
                    mail.User, mail.PassWord, mail.Priority, mail.SSL, mail.Error_Message });

            mail.Host = "127.0.0.1";
            mail.Port = server.Port;
            mail.From = "sender@example.com";
            mail.Add_To("next@example.com");
            Assert.True(mail.Send(), mail.Error_Message);
            var next = server.Mails[1];
            Assert.Equal(new[] { "next@example.com" }, next.Recipients);
            // Each value here comes from the first mail. "Importance:" must be absent because
            // Priority went back to 1, and "text/html" must be absent because HtmlBody went back
            // to false.
            foreach (string earlier in new[] { "reply@example.com", "First", "Importance:", "Receipt-To:", "Disposition-Notification-To:", "first.txt", "text/html" })
            {
                Assert.DoesNotContain(earlier, next.Raw);
            }
        }

        [Fact]
        public void Send_WithNoServerListening_ReturnsFalseAndKeepsTheError()
        {
            var mail = new mail_item();
            Assert.Equal("No Error", mail.Error_Message);
            mail.Host = "127.0.0.1";
            // FreePort returns a port that nothing was listening on when it checked. The
            // connection should therefore be refused, making Send return false with a real error.
            mail.Port = TestSmtpServer.FreePort();
            mail.From = "sender@example.com";
            mail.Add_To("to@example.com");

            Assert.False(mail.Send());
            Assert.False(string.IsNullOrEmpty(mail.Error_Message));
            Assert.NotEqual("No Error", mail.Error_Message);
        }
    }
}
