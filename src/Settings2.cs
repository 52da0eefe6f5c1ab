/*
 * Holds the user-scoped settings that ApplicationSettingsBase persists, along with fixed
 * constants. It also holds the folder and file paths under the user's Documents\TalkMail folder
 * that the voice mails, sent records, mailing lists, address book and custom body use. Values set
 * on an instance are kept between runs only after Save is called, as the tests do before sending.
 */
using System;
using System.Configuration;
using System.IO;

namespace TalkMail
{
    /// <summary>
    /// The user's settings, kept between runs. Each new instance reads the saved values.
    /// </summary>
    public sealed class Settings2 : ApplicationSettingsBase
    {
        #region Constants

        /// <summary>
        /// Recordings are MP3 files, and a sent record keeps the recording's base name with the txt
        /// extension.
        /// </summary>
        public const string VoiceFileExtension = "mp3";
        public const string VoiceFileSentExtension = "txt";
        /// <summary>
        /// The space is not a delimiter, so "Send to all" stays one entry.
        /// </summary>
        public const string EmailDelimiters = ";,";
        /// <summary>
        /// Bytes in one second of recording at 32 kbit/s.
        /// </summary>
        public const int FileSizeFactor = 4000;
        /// <summary>
        /// In kilobytes.
        /// </summary>
        public const int MaxPictureFileSize = 100;

        #endregion

        #region Static Paths

        /// <summary>
        /// These are computed once, when the class is first used, so every later read in the run
        /// gets the same paths.
        /// </summary>
        public static readonly string MyDocumentsTalkMailFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TalkMail");
        public static readonly string VoiceFileDirLong = Path.Combine(MyDocumentsTalkMailFolder, "VoiceMails");
        public static readonly string SentVoiceFileDirLong = Path.Combine(MyDocumentsTalkMailFolder, "SentVoiceMails");
        /// <summary>
        /// Each *.txt file here is one mailing list, which AddressBook offers as its file name in
        /// brackets.
        /// </summary>
        public static readonly string MailingListFolder = Path.Combine(MyDocumentsTalkMailFolder, "MailingLists");
        /// <summary>
        /// Plain text with one address to a line; AddressBook both reads it and appends new
        /// addresses to it.
        /// </summary>
        public static readonly string AddressBookFilePath = Path.Combine(MyDocumentsTalkMailFolder, "AddressBook.txt");
        public static readonly string CustomEmailBodyFileName = Path.Combine(MyDocumentsTalkMailFolder, "EmailBody.txt");

        #endregion

        /// <summary>
        /// Each read builds a new Settings2, so a value changed on another instance shows up here
        /// only after that instance calls Save.
        /// </summary>
        public static string FromEmailStatic
        {
            get
            {
                return new Settings2().FromEmail;
            }
        }

        #region User Settings

        /// <summary>
        /// The indexer key must equal the property name, because the store registers each setting
        /// under the name of the property carrying these attributes.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string YourName
        {
            get { return (string)this["YourName"]; }
            set { this["YourName"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string YourPicture
        {
            get { return (string)this["YourPicture"]; }
            set { this["YourPicture"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string FromEmail
        {
            get { return (string)this["FromEmail"]; }
            set { this["FromEmail"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SmtpServer
        {
            get { return (string)this["SmtpServer"]; }
            set { this["SmtpServer"] = value; }
        }

        /// <summary>
        /// The default, 25, is the standard SMTP port; the string is converted to int when the
        /// setting is first read.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("25")]
        public int Port
        {
            get { return (int)this["Port"]; }
            set { this["Port"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Username
        {
            get { return (string)this["Username"]; }
            set { this["Username"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Password
        {
            get { return (string)this["Password"]; }
            set { this["Password"] = value; }
        }

        /// <summary>
        /// The default is stored as the text "False" and converted to bool on first read.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsAuthenticationRequired
        {
            get { return (bool)this["IsAuthenticationRequired"]; }
            set { this["IsAuthenticationRequired"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsSsl
        {
            get { return (bool)this["IsSsl"]; }
            set { this["IsSsl"] = value; }
        }

        /// <summary>
        /// The body is HTML.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool IsHtml
        {
            get { return (bool)this["IsHtml"]; }
            set { this["IsHtml"] = value; }
        }

        #endregion
    }
}
