/*
 * Builds and sends one voicemail email over SMTP and records what was sent. Callers set the
 * recipient, subject, attachment and voicemail properties, then call SendTalkMail, which reads
 * EmailBody; that assembles HTML from the header, body and footer resources or from a user-edited
 * custom body file. While a send runs, the class listens to SmtpHelper's static EmailSent event.
 * When it fires, the class writes a read-only sent-record file and passes the recipients to the
 * address book. TestConnection is separate and only turns SmtpHelper's result into a message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TalkMail
{
    public class EmailClient
    {
        #region Constants

        const string yourPictureImageTag = "\t<p><img style=\"border: none\" src=\"@@IMAGE@@\" alt=\"\" /></p>";

        #endregion

        #region Members

        /// <summary>
        /// Created in the constructor; body building, sending and the sent record all read from
        /// this one instance.
        /// </summary>
        private Settings2 settings;

        #endregion

        #region Properties

        public string ToEmail
        {
            get;
            set;
        }

        public string Subject
        {
            get;
            set;
        }

        public string Bcc
        {
            get;
            set;
        }

        public string Cc
        {
            get;
            set;
        }

        public bool ReadReceipt
        {
            get;
            set;
        }

        /// <summary>
        /// May be null; CreateSentFile treats null and empty lists alike.
        /// </summary>
        public IList<String> AttachmentList
        {
            get;
            set;
        }

        /// <summary>
        /// Also supplies the base name of the sent-record file and identifies the temporary text
        /// file deleted after sending.
        /// </summary>
        public string VoiceMailItemPath
        {
            get;
            set;
        }

        /// <summary>
        /// Rebuilt on every read, so the custom body file is read again each time.
        /// </summary>
        public string EmailBody
        {
            get
            {
                return GetEmailBody();
            }
        }

        #endregion

        #region Constructor

        public EmailClient()
        {
            this.settings = new Settings2();
        }

        #endregion
        
        /// <summary>
        /// Retruns HTML formatted text.
        /// </summary>
        private string GetEmailBody()
        {
            if (File.Exists(Settings2.CustomEmailBodyFileName))
            {         
                try
                {
                    string custBody = GetCustomBody();
                    if (String.IsNullOrEmpty(custBody))
                    {
                        return GetDefaultEmailBody();
                    }
                    
                    StringBuilder sb = new StringBuilder(Properties.Resources.EmailHeader);
                    sb.AppendLine(custBody);
                    if (!String.IsNullOrEmpty(this.settings.YourPicture) && File.Exists(this.settings.YourPicture))
                    {
                        sb.AppendLine(yourPictureImageTag);
                    }

                    return AppendEmailFooter(sb);
                }
                catch
                {
                    MessageShowHelper.MessageError(String.Format("Cannot read file {0}.", Settings2.CustomEmailBodyFileName));
                    return String.Empty;
                }
            }
            else
            {
                return GetDefaultEmailBody();
            }
        }

        private string GetDefaultEmailBody()
        {
            // In the default template, @@YourName@@ becomes the user's name with HTML tags
            // stripped, or "TalkMail" when no name is set.
            StringBuilder sb = new StringBuilder(Properties.Resources.EmailHeader);
            sb.Append(Properties.Resources.EmailBody);
            string nameStr = "TalkMail";

            if (!String.IsNullOrEmpty(this.settings.YourName))
            {
                nameStr = HtmlRemoval.StripTagsRegexCompiled(this.settings.YourName);
            }

            sb.Replace("@@YourName@@", nameStr);

            if (String.IsNullOrEmpty(this.settings.YourPicture) || !File.Exists(this.settings.YourPicture))
            {
                sb.Replace(yourPictureImageTag + Environment.NewLine, String.Empty);
            }

            return AppendEmailFooter(sb);
        }

        private string AppendEmailFooter(StringBuilder bodyTxt)
        {
            // Concatenation calls ToString on the builder, giving header, body and footer as one
            // string.
            return bodyTxt + Properties.Resources.EmailFooter;
        }

        /// <summary>
        /// Returns the trimmed inner HTML of the file's last body element, or an empty string when
        /// the file still holds the untouched default text or lacks either tag. Example:
        /// "&lt;html&gt;&lt;body class=a&gt;Hi&lt;/body&gt;&lt;/html&gt;" sets i1 at "&lt;body",
        /// startInd at the '&gt;' after class=a, endInd at "&lt;/body&gt;", and returns "Hi".
        /// </summary>
        private string GetCustomBody()
        {
            string txt = File.ReadAllText(Settings2.CustomEmailBodyFileName).Trim();

            // validate
            string validatedBody = String.Empty;
            
            // Both sides are trimmed, so surrounding whitespace does not make a fresh default file
            // look edited.
            if (txt == Properties.Resources.EmailBodyDefaultCreate.Trim()) // file doesn't contain anything other than the filler text
            {
                return validatedBody;
            }

            // get text between <body> and </body>
            int i1 = txt.LastIndexOf("<body", StringComparison.CurrentCultureIgnoreCase);
            int i2 = txt.LastIndexOf("</body>", StringComparison.CurrentCultureIgnoreCase);
            if (i1 != -1 && i2 != -1)
            {
                // Searching for '>' from i1 skips any attributes in the opening tag.
                int startInd = txt.IndexOf('>', i1);
                int endInd = txt.IndexOf("</body>", startInd, StringComparison.CurrentCultureIgnoreCase);

                validatedBody = txt.Substring(startInd + 1, endInd - startInd - 1).Trim();
            }

            return validatedBody;
        }

        /// <summary>
        /// The server values come from the caller, not from settings, so unsaved form values can be
        /// tested; only the From address is taken from settings.
        /// </summary>
        public string TestConnection(string smtpServer, int port, string username, string password, bool isSsl, bool authenticationRequired)
        {
            string connectionTestTxt = string.Empty;

            if (SmtpHelper.TestConnection(smtpServer, port, username, password, this.settings.FromEmail, isSsl, authenticationRequired))
            {
                connectionTestTxt = "Connection successful. Test email sent to " + this.settings.FromEmail + ".";
            }
            else
            {
                connectionTestTxt = "Connection failed. Please check your settings and try again.";
            }

            return connectionTestTxt;
        }

        public bool SendTalkMail()
        {
            // The handler is on the static event only while this instance sends, so it records
            // this send alone.
            SmtpHelper.EmailSent += new SmtpHelper.EmailSentHandler(SmtpHelper_EmailSent);
            try
            {
                return SmtpHelper.SendMail(this.settings.SmtpServer, this.settings.Port, 
                    this.settings.IsAuthenticationRequired, this.settings.Username, this.settings.Password,
                    this.settings.IsSsl, this.settings.IsHtml, 
                    this.EmailBody, this.settings.FromEmail,
                    this.settings.YourName,
                    this.ToEmail, this.Cc, this.Bcc, this.Subject,
                    this.ReadReceipt,
                    this.VoiceMailItemPath, 
                    this.settings.YourPicture,
                    this.AttachmentList);
            }
            finally
            {
                SmtpHelper.EmailSent -= new SmtpHelper.EmailSentHandler(SmtpHelper_EmailSent);
            }
        }

        private void SmtpHelper_EmailSent()
        {
            CreateSentFile();
            AddEmailToAddressBook();
        }

        private void CreateSentFile()
        {
            // delete the temp <file>.mp3.txt file
            VoiceMailItem.DeleteSentVoicemailText(VoiceMailItemPath);

            // Example: "C:\vm\msg1.mp3" gives "msg1." plus VoiceFileSentExtension inside
            // SentVoiceFileDirLong.
            string sentFileName = String.Format("{0}.{1}", System.IO.Path.GetFileNameWithoutExtension(VoiceMailItemPath), Settings2.VoiceFileSentExtension);
            string sentFilePath = System.IO.Path.Combine(Settings2.SentVoiceFileDirLong, sentFileName);

            using (StreamWriter sw = File.CreateText(sentFilePath))
            {
                sw.WriteLine("{0} sent on {1} at {2}.", System.IO.Path.GetFileName(VoiceMailItemPath), DateTime.Now.ToLongDateString(), DateTime.Now.ToShortTimeString());
                sw.WriteLine("From: {0}", this.settings.FromEmail);
                if (!String.IsNullOrEmpty(this.ToEmail))
                {
                    sw.WriteLine("To: {0}", TextHelper.ReplaceDelimiters(this.ToEmail));
                }
                if (!String.IsNullOrEmpty(this.Cc))
                {
                    sw.WriteLine("Cc: {0}", TextHelper.ReplaceDelimiters(this.Cc));
                }
                if (!String.IsNullOrEmpty(this.Bcc))
                {
                    sw.WriteLine("Bcc: {0}", TextHelper.ReplaceDelimiters(this.Bcc));
                }
                sw.WriteLine("Subject: {0}", String.IsNullOrEmpty(this.Subject) ? "(Empty)" : this.Subject);

                string lAttachment = String.Empty;
                if (this.AttachmentList != null)
                {
                    if (this.AttachmentList.Count > 0)
                    {
                        // Only file names are kept: "C:\a\x.pdf" and "D:\y.png" become "x.pdf,
                        // y.png", with no separator after the last.
                        for (int i = 0; i < this.AttachmentList.Count; i++)
                        {
                            lAttachment += System.IO.Path.GetFileName(this.AttachmentList[i]);
                            if (i != this.AttachmentList.Count - 1)
                            {
                                lAttachment += ", ";
                            }
                        }
                    }
                }
                sw.WriteLine("Attachment(s): {0}", String.IsNullOrEmpty(lAttachment) ? "(None)" : lAttachment);               
            }

            // set the readonly attribute
            File.SetAttributes(sentFilePath, File.GetAttributes(sentFilePath) | FileAttributes.ReadOnly);
        }

        private void AddEmailToAddressBook()
        {
            AddressBook ab = new AddressBook();
            ab.AddToAddressBook(this.ToEmail + ";" + this.Cc + ";" + this.Bcc);
        }
    }
}
