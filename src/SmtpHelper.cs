using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Threading;


namespace TalkMail
{
    public class SmtpHelper
    {
        public delegate void EmailSentHandler();
        public static event EmailSentHandler EmailSent;

        /// <summary>
        /// Test SMTP Server Port Connection
        /// </summary>
        /// <param name="smtpServerAddress">System.String.</param>
        /// <param name="port">System.Int32.</param>
        /// <returns>Boolean.</returns>
        public static bool TestServerPortConnection(string smtpServerAddress, int port)
        {
            try
            {
                // The first connect only checks within one second that the port can be reached, so
                // a dead host fails fast before the blocking connect below.
                Socket s = ConnectWithTimeout(smtpServerAddress, port, 1000);
                s.Disconnect(false);
                s.Close();

                IPHostEntry serverHostEntry = Dns.GetHostEntry(smtpServerAddress);
                // Only the first resolved address is tried.
                IPEndPoint endPoint = new IPEndPoint(serverHostEntry.AddressList[0], port);

                using (Socket socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
                {
                    socket.Connect(endPoint);

                    // check server response
                    if (!CheckResponse(socket, 220))
                    {
                        return false;
                    }

                    // send HELO
                    SendData(socket, string.Format("HELO {0}\r\n", Dns.GetHostName()));
                    if (!CheckResponse(socket, 250))
                    {
                        return false;
                    }

                    // looks ok
                    return true;
                }
            }
            catch (Exception)
            {
                // Timeouts, DNS failures and bad replies all end up here as false.
                return false;
            }
        }

        /// <summary>
        /// Send SMTP Command
        /// </summary>
        /// <param name="socket">Socket.</param>
        /// <param name="data">String.</param>
        private static void SendData(Socket socket, string data)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(data);
            socket.Send(bytes, 0, bytes.Length, SocketFlags.None);
        }

        /// <summary>
        /// Check Server Response
        /// </summary>
        /// <param name="socket">Socket.</param>
        /// <param name="expectedCode">System.Int32.</param>
        /// <returns>Boolean.</returns>
        private static bool CheckResponse(Socket socket, int expectedCode)
        {
            // Waits up to five seconds for bytes to arrive, so a server that accepts the connection
            // but never replies gives false.
            DateTime responseTimeLimit = DateTime.Now.AddSeconds(5);
            while (socket.Available == 0)
            {
                if (DateTime.Now > responseTimeLimit)
                {
                    return false;
                }
                System.Threading.Thread.Sleep(125);
            }

            byte[] response = new byte[1024];
            // Reads only what is already buffered, up to 1024 bytes; more than that throws, and
            // the catch in the caller turns it into false.
            socket.Receive(response, 0, socket.Available, SocketFlags.None);

            var responseString = Encoding.ASCII.GetString(response);

            // The first three characters must be digits, or Convert throws.
            int responseCode = Convert.ToInt32(responseString.Substring(0, 3));

            return responseCode == expectedCode;
        }

        /// <summary>
        /// Test Connection
        /// </summary>
        /// <param name="smtpServer">System.String.</param>
        /// <param name="port">System.Int32.</param>
        /// <param name="username">System.String.</param>
        /// <param name="password">System.String.</param>
        /// <param name="fromEmail">System.String.</param>
        /// <param name="isSsl">Boolean.</param>
        /// <param name="authenticationRequired">Boolean.</param>
        /// <returns>Boolean.</returns>
        public static bool TestConnection(string smtpServer, int port, string username, string password, string fromEmail, bool isSsl, bool authenticationRequired)
        {
            SmtpClient smtpClient = new SmtpClient(smtpServer, port);

            smtpClient.Timeout = 5000;

            if (authenticationRequired)
            {
                smtpClient.Credentials = new NetworkCredential(username, password);
            }

            MailMessage mailMessage = null;
            try
            {
                smtpClient.EnableSsl = isSsl;

                // The test message goes from the sender to the same address.
                mailMessage = new MailMessage(fromEmail, fromEmail);
                mailMessage.Subject = "TalkMail Connection Test Email";
                mailMessage.Body = "Connection test email from TalkMail 2.0.";
                // SendCompleted is raised only by SendAsync, so this handler does not run for the
                // synchronous Send below.
                smtpClient.SendCompleted += new SendCompletedEventHandler(client_SendCompleted);
                // A rejected message throws here and the method returns false.
                smtpClient.Send(mailMessage);

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (mailMessage != null)
                {
                    mailMessage.Dispose();
                }
                smtpClient.Dispose();
            }
        }

        /// <summary>
        /// Client Send Completed
        /// </summary>
        /// <param name="sender">System.Object.</param>
        /// <param name="e">System.ComponentModel.AsyncCompletedEventArgs.</param>
        private static void client_SendCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                MessageShowHelper.MessageInfo("Message cancelled.");
            }

            if (e.Error != null)
            {
                MessageShowHelper.MessageError("Error when sending email.");
            }
        }
        
        
        /// <summary>
        /// Create a Tcp socket, and connect it to the specifed 
        /// address andport.  Connect attempts are aborted after 
        /// the specified timeout.
        /// </summary>
        /// <param name="host">The hostname of the IP address for the device we are connecting to.</param>
        /// <param name="port">The port on the remote device we are connecting to.</param>
        /// <param name="timeout">The length of the timeout (in milliseconds).</param>
        public static Socket ConnectWithTimeout(string host, int port, uint timeout)
        {
            AddressFamily family = AddressFamily.InterNetwork;
            SocketType type = SocketType.Stream;
            ProtocolType proto = ProtocolType.Tcp;

            Socket this_socket = new Socket(family, type, proto);
            DateTime connect_time_limit = DateTime.Now;

            try
            {
                // Milliseconds become ticks at 10000 per millisecond, so 1000 ms is 10,000,000
                // ticks; a timeout over about 429,496 ms overflows uint and is reported as an
                // argument error.
                connect_time_limit = DateTime.Now.AddTicks((long)checked(timeout * 10000u));
            }
            catch (OverflowException)
            {
                throw new ArgumentOutOfRangeException("timeout");
            }

            // Non-blocking mode makes Connect return at once with WouldBlock while the handshake
            // goes on, and the loop below checks it.
            this_socket.Blocking = false;

            try
            {
                this_socket.Connect(host, port);
            }
            catch (SocketException e)
            {
                if (e.SocketErrorCode != SocketError.WouldBlock)
                {
                    this_socket.Close();
                    throw e;
                }
            }

            // The loop polls for errors every 100 microseconds until the socket connects or the
            // time limit passes.
            while (!this_socket.Connected)
            {
                if (DateTime.Now > connect_time_limit)
                {
                    this_socket.Close();
                    throw new TimeoutException("Timeout during connection attempt.");
                }
                if (this_socket.Poll(100, SelectMode.SelectError))
                {
                    // The pending socket error code is turned into a SocketException, and the
                    // socket is closed.
                    SocketException error = new SocketException((int)this_socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error));
                    this_socket.Close();
                    throw error;
                }
            }

            return this_socket;
        }

        /// <summary>
        /// Send Mail
        /// </summary>
        /// <param name="SmtpServer">String.</param>
        /// <param name="Port">Int32.</param>
        /// <param name="IsAuthenticationRequired">Boolean.</param>
        /// <param name="Username">String.</param>
        /// <param name="Password">String.</param>
        /// <param name="IsSsl">Boolean.</param>
        /// <param name="IsHtml">Boolean.</param>
        /// <param name="EmailBody">String.</param>
        /// <param name="FromEmail">String.</param>
        /// <param name="YourName">String.</param>
        /// <param name="ToEmail">String.</param>
        /// <param name="Cc">String.</param>
        /// <param name="Bcc">String.</param>
        /// <param name="Subject">String.</param>
        /// <param name="ReadReceipt">Boolean.</param>
        /// <param name="VoiceMailItemPath">String.</param>
        /// <param name="PicturePath">String.</param>
        /// <param name="AttachmentList">IList of String.</param>
        /// <returns>Boolean.</returns>
        public static bool SendMail(string SmtpServer, int Port, bool IsAuthenticationRequired, string Username, string Password, bool IsSsl, bool IsHtml, string EmailBody,
            string FromEmail, string YourName, string ToEmail, string Cc, string Bcc, string Subject, bool ReadReceipt, 
            string VoiceMailItemPath, string PicturePath, IList<string> AttachmentList)
       {
            SmtpClient smtpClient = new SmtpClient(SmtpServer, Port);

            // The 20-second timeout allows time for voice files and attachments to upload.
            smtpClient.Timeout = 20000;

            if (IsAuthenticationRequired)
            {
                smtpClient.Credentials = new NetworkCredential(Username, Password);
            }

            // prepare email message
            MailMessage mailMessage = new MailMessage();

            try
            {
                smtpClient.EnableSsl = IsSsl;

                mailMessage.IsBodyHtml = IsHtml;                
                // UTF-8 keeps accented and non-Latin body characters as they are.
                mailMessage.BodyEncoding = Encoding.UTF8;
                mailMessage.Body = EmailBody;

                // Replies go to the sender with the display name as given, while From gets the
                // name with tags stripped.
                mailMessage.ReplyTo = new MailAddress(FromEmail, YourName);
                mailMessage.From = new MailAddress(FromEmail, HtmlRemoval.StripTagsRegexCompiled(YourName));

                // To email
                foreach (string emailAddress in EmailHelper.GetEmailAddressArrayWithMailingLists(ToEmail))
                {
                    mailMessage.To.Add(emailAddress.Trim());
                }

                // CC email
                foreach (string emailAddress in EmailHelper.GetEmailAddressArrayWithMailingLists(Cc))
                {
                    mailMessage.CC.Add(emailAddress.Trim());
                }

                // BCC email
                foreach (string emailAddress in EmailHelper.GetEmailAddressArrayWithMailingLists(Bcc))
                {
                    mailMessage.Bcc.Add(emailAddress.Trim());
                }

                mailMessage.Subject = Subject;

                if (ReadReceipt)
                {
                    // Asks the receiving client to send a read receipt to the sender.
                    mailMessage.Headers.Add("Disposition-Notification-To", FromEmail);
                }

                // add attachment, if necessary
                if (!String.IsNullOrEmpty(VoiceMailItemPath) && File.Exists(VoiceMailItemPath))
                {
                    mailMessage.Attachments.Add(new Attachment(VoiceMailItemPath));
                }


                // Send inline image to email
                if (!string.IsNullOrEmpty(PicturePath) && File.Exists(PicturePath) && EmailBody.Contains("@@IMAGE@@"))
                {
                    Attachment inline = new Attachment(PicturePath);

                    // The Content-ID is the file name without dots followed by a new GUID, so it
                    // differs on every send.
                    string guid = Path.GetFileName(PicturePath).Replace(".", string.Empty) + Guid.NewGuid().ToString();

                    inline.ContentDisposition.Inline = true;
                    inline.ContentDisposition.DispositionType = "inline";
                    inline.ContentId = guid;
                    // The media type comes from the extension, so photo.PNG gives image/png.
                    inline.ContentType.MediaType = "image/" + Path.GetExtension(PicturePath).Replace(".", "").ToLower();
                    inline.ContentType.Name = Path.GetFileName(PicturePath);
                    mailMessage.Attachments.Add(inline);

                    mailMessage.Body = mailMessage.Body.Replace("@@IMAGE@@", "cid:" + guid);
                }

                if (AttachmentList != null && AttachmentList.Count > 0)
                {
                    foreach (string attachmentPath in AttachmentList)
                    {
                        // Attachment paths that do not exist are skipped without notice.
                        if (File.Exists(attachmentPath))
                        {
                            mailMessage.Attachments.Add(new Attachment(attachmentPath));
                        }
                    }
                }

                smtpClient.Send(mailMessage);
                mailMessage.Dispose();

                if (EmailSent != null)
                {
                    // Listeners are told only after Send succeeds.
                    EmailSent();
                }

                return true;
            }
            catch (Exception oException)
            {
                // On any failure the message lets go of its attached files, the voice text for
                // this item is removed and the error is wrapped for display.
                mailMessage.Dispose();
                VoiceMailItem.DeleteSentVoicemailText(VoiceMailItemPath);
                MessageShowHelper.MessageError("Error occurred:" + Environment.NewLine + TextHelper.Wrap(oException.Message));

                return false;
            }
        }
    }
}
