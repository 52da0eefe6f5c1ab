using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The tests share one Documents folder, one settings file and SmtpHelper's static event.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalkMail.Tests
{
    /// <summary>
    /// A local aiosmtpd server that stores each mail it receives in a maildir, for the whole run.
    /// </summary>
    public sealed class SmtpServer : IDisposable
    {
        private readonly Process process;
        private readonly string mailDir = Path.Combine(Path.GetTempPath(), "talkmail-mail-" + Guid.NewGuid().ToString("N"));

        public SmtpServer()
        {
            this.Port = FreePort();
            this.process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                String.Format("-m aiosmtpd -n -l 127.0.0.1:{0} -c aiosmtpd.handlers.Mailbox {1}", this.Port, this.mailDir))
            {
                UseShellExecute = false,
            });

            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", this.Port))
                    {
                        break;
                    }
                }
                catch (SocketException)
                {
                    if (i == 100)
                    {
                        throw;
                    }
                    Thread.Sleep(100);
                }
            }
        }

        public int Port { get; private set; }

        /// <summary>
        /// The mails received so far, as raw text.
        /// </summary>
        public string[] Mails()
        {
            string dir = Path.Combine(this.mailDir, "new");
            return Directory.Exists(dir) ? Directory.GetFiles(dir).Select(File.ReadAllText).ToArray() : new string[0];
        }

        public void Clear()
        {
            string dir = Path.Combine(this.mailDir, "new");
            if (Directory.Exists(dir))
            {
                foreach (string file in Directory.GetFiles(dir))
                {
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// A loopback port where nothing listens.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            this.process.Kill();
            this.process.WaitForExit();
            Directory.Delete(this.mailDir, true);
        }
    }

    [CollectionDefinition("TalkMail")]
    public class TalkMailCollection : ICollectionFixture<SmtpServer>
    {
    }

    /// <summary>
    /// Each test starts with an empty TalkMail folder in the run's own Documents, made as
    /// MainWindow makes it, and with settings that point at the local server.
    /// </summary>
    [Collection("TalkMail")]
    public abstract class TalkMailTest
    {
        protected readonly SmtpServer Server;

        protected TalkMailTest(SmtpServer server)
        {
            this.Server = server;
            server.Clear();

            if (Directory.Exists(Settings2.MyDocumentsTalkMailFolder))
            {
                foreach (string file in Directory.GetFiles(Settings2.MyDocumentsTalkMailFolder, "*", SearchOption.AllDirectories))
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                }
                Directory.Delete(Settings2.MyDocumentsTalkMailFolder, true);
            }
            Directory.CreateDirectory(Settings2.VoiceFileDirLong);
            Directory.CreateDirectory(Settings2.SentVoiceFileDirLong);
            Directory.CreateDirectory(Settings2.MailingListFolder);

            Settings2 settings = new Settings2();
            settings.Reset();
            settings.YourName = "Ann <b>Lee</b>";
            settings.FromEmail = "ann@example.com";
            settings.SmtpServer = "127.0.0.1";
            settings.Port = server.Port;
            settings.Save();
        }

        /// <summary>
        /// A voice file, as a recording leaves it.
        /// </summary>
        protected static string MakeVoiceFile()
        {
            string path = new VoiceMailItem().FilePathConstant;
            File.WriteAllBytes(path, new byte[40]);
            return path;
        }

        /// <summary>
        /// The HTML body of a received mail, decoded from its base64 transfer encoding.
        /// </summary>
        protected static string HtmlBody(string mail)
        {
            Match part = Regex.Match(mail, @"text/html; charset=utf-8\r?\ncontent-transfer-encoding: base64\r?\n\r?\n([^-]+)", RegexOptions.IgnoreCase);
            return Encoding.UTF8.GetString(Convert.FromBase64String(part.Groups[1].Value));
        }

        /// <summary>
        /// A voice mail as MainWindow fills it in: every box holds text, if only an empty one.
        /// </summary>
        protected static EmailClient NewVoiceMail(string voiceFilePath)
        {
            EmailClient ec = new EmailClient();
            ec.ToEmail = "to@example.com";
            ec.Cc = "cc@example.com";
            ec.Bcc = "bcc@example.com";
            ec.Subject = "Hello";
            ec.VoiceMailItemPath = voiceFilePath;
            return ec;
        }
    }
}
