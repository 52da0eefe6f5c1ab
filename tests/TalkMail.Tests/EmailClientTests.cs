/*
 * Sends voice mails through EmailClient to the test SMTP server, then checks the delivered
 * message, the sent record and the custom body handling. Settings used by a test are saved first,
 * so the new Settings2 instances created while sending read them.
 */
using System.IO;
using System.Linq;
using TalkMail.Properties;
using Xunit;

namespace TalkMail.Tests
{
    public class EmailClientTests : TalkMailTest
    {
        public EmailClientTests(SmtpServer server) : base(server)
        {
        }

        [Fact]
        public void SendTalkMail_DeliversTheVoiceMailAndWritesAReadOnlySentRecord()
        {
            Settings2 settings = new Settings2();
            // The name holds markup and a non-ASCII letter; the body check below expects the tags
            // stripped and the letter kept.
            settings.YourName = "Zoë <b>Lee</b>";
            settings.Save();
            string voice = MakeVoiceFile();
            string notes = Path.Combine(Settings2.MyDocumentsTalkMailFolder, "notes.txt");
            File.WriteAllText(notes, "notes");
            AttachmentProvider attachments = new AttachmentProvider();
            attachments.Add(notes);
            EmailClient ec = NewVoiceMail(voice);
            ec.ReadReceipt = true;
            // The mail is given the very list instance the provider holds.
            ec.AttachmentList = attachments.AttachmentList;

            Assert.True(ec.SendTalkMail());

            string mail = this.Server.Mails().Single();
            Assert.Contains("X-MailFrom: ann@example.com", mail);
            // All three recipient fields reach the server as envelope recipients, Bcc included.
            Assert.Contains("X-RcptTo: to@example.com, cc@example.com, bcc@example.com", mail);
            Assert.Contains("Disposition-Notification-To: ann@example.com", mail);
            Assert.Contains("filename=\"" + Path.GetFileName(voice) + "\"", mail);
            Assert.Contains("notes.txt", mail);
            Assert.Contains("from Zoë Lee.", HtmlBody(mail));
            Assert.DoesNotContain("@@IMAGE@@", HtmlBody(mail));

            string sentRecord = Path.Combine(Settings2.SentVoiceFileDirLong, Path.GetFileNameWithoutExtension(voice) + ".txt");
            // The sent record is left read-only, which is why FileHelper.DeleteReadOnly clears the
            // attributes before it deletes.
            Assert.True((File.GetAttributes(sentRecord) & FileAttributes.ReadOnly) != 0);
            string record = File.ReadAllText(sentRecord);
            Assert.Contains("To: to@example.com", record);
            Assert.Contains("Cc: cc@example.com", record);
            Assert.Contains("Bcc: bcc@example.com", record);
            Assert.Contains("Attachment(s): notes.txt", record);
        }

        [Fact]
        public void SendTalkMail_PutsThePictureInline()
        {
            Settings2 settings = new Settings2();
            settings.YourPicture = Path.Combine(Settings2.MyDocumentsTalkMailFolder, "me.png");
            settings.Save();
            // The file only has to exist; the checks look for a content id built from the file
            // name and for the image/png type.
            File.WriteAllBytes(settings.YourPicture, new byte[] { 137, 80, 78, 71 });

            Assert.True(NewVoiceMail(MakeVoiceFile()).SendTalkMail());

            string mail = this.Server.Mails().Single();
            Assert.Contains("src=\"cid:mepng", HtmlBody(mail));
            Assert.Contains("image/png", mail);
        }

        [Fact]
        public void EmailBody_UsesTheCustomBodyUnlessItIsTheUntouchedFiller()
        {
            File.WriteAllText(Settings2.CustomEmailBodyFileName, "<html><BODY class=\"x\">\n<p>Call me back.</p>\n</body></html>");
            string body = new EmailClient().EmailBody;
            // The custom body's html and body tags are removed whatever their case or attributes,
            // and the rest is wrapped in the header and footer. Line endings are normalised before
            // comparing.
            Assert.Equal(Resources.EmailHeader + "<p>Call me back.</p>\n" + Resources.EmailFooter, body.Replace("\r\n", "\n"));

            // A file still holding the untouched default text is ignored, and the built-in body
            // with the saved name is used instead.
            File.WriteAllText(Settings2.CustomEmailBodyFileName, Resources.EmailBodyDefaultCreate);
            Assert.Contains("from Ann Lee.", new EmailClient().EmailBody);
        }

        [Fact]
        public void TestConnection_SendsATestMailToTheSavedFromAddressOrSaysItFailed()
        {
            string result = new EmailClient().TestConnection("127.0.0.1", this.Server.Port, "", "", false, false);

            Assert.Equal("Connection successful. Test email sent to ann@example.com.", result);
            Assert.Contains("X-RcptTo: ann@example.com", this.Server.Mails().Single());

            // No server listens on this port, so the connection fails and the failure message is
            // returned instead of an exception.
            result = new EmailClient().TestConnection("127.0.0.1", SmtpServer.FreePort(), "", "", false, false);
            Assert.Equal("Connection failed. Please check your settings and try again.", result);
        }

        [Fact]
        public void SendTalkMail_AfterTestConnections_WritesOnlyItsOwnSentRecord()
        {
            new EmailClient().TestConnection("127.0.0.1", this.Server.Port, "", "", false, false);
            new EmailClient().TestConnection("127.0.0.1", this.Server.Port, "", "", false, false);
            string voice = MakeVoiceFile();

            Assert.True(NewVoiceMail(voice).SendTalkMail());

            // The test mails must leave no sent records, so only the voice mail's own record is
            // found in the folder.
            string[] records = Directory.GetFiles(Settings2.SentVoiceFileDirLong).Select(Path.GetFileName).ToArray();
            Assert.Equal(new[] { Path.GetFileNameWithoutExtension(voice) + ".txt" }, records);
        }

        [Fact]
        public void TestServerPortConnection_IsFalseWhereNothingListens()
        {
            Assert.False(SmtpHelper.TestServerPortConnection("127.0.0.1", SmtpServer.FreePort()));
        }
    }
}
