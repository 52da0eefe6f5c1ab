using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace TalkMail
{
    /// <summary>
    /// The recipients offered in the To, Cc and Bcc boxes: "&lt;None&gt;", "Send to all", the
    /// mailing lists and the addresses in the address book file, one address to a line.
    /// </summary>
    public class AddressBook
    {
        public delegate void AddressBookChangeHandler(FileSystemEventArgs e);

        #region Members

        private AddressBookChangeHandler addressBookChanged;
        private FileSystemWatcher addressBookWatcher;
        private FileSystemWatcher mailingListWatcher;

        #endregion

        #region Properties

        /// <summary>
        /// One instance for the object's life; a change refills it in place.
        /// </summary>
        public List<string> AddressList
        {
            get;
            private set;
        }

        #endregion

        #region Constructor

        public AddressBook()
        {
            this.AddressList = new List<string>();
            FillAddressList();
        }

        #endregion

        /// <summary>
        /// Raised after AddressList is refilled, when the address book file or a mailing-list file
        /// changes on disk. The files are watched from the first subscription on, on a watcher
        /// thread.
        /// </summary>
        public event AddressBookChangeHandler AddressBookChanged
        {
            add
            {
                if (this.addressBookWatcher == null)
                {
                    this.addressBookWatcher = CreateWatcher(Path.GetDirectoryName(Settings2.AddressBookFilePath), Path.GetFileName(Settings2.AddressBookFilePath));
                    this.mailingListWatcher = CreateWatcher(Settings2.MailingListFolder, "*.txt");
                }

                this.addressBookChanged += value;
            }
            remove
            {
                this.addressBookChanged -= value;
            }
        }

        private FileSystemWatcher CreateWatcher(string path, string filter)
        {
            FileSystemWatcher watcher = new FileSystemWatcher(path, filter);
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
            watcher.Changed += new FileSystemEventHandler(watcher_Action);
            watcher.Created += new FileSystemEventHandler(watcher_Action);
            watcher.Deleted += new FileSystemEventHandler(watcher_Action);
            watcher.Renamed += new RenamedEventHandler(watcher_Action);
            watcher.EnableRaisingEvents = true;

            return watcher;
        }

        private void watcher_Action(object sender, FileSystemEventArgs e)
        {
            FillAddressList();

            AddressBookChangeHandler handler = this.addressBookChanged;
            if (handler != null)
            {
                handler(e);
            }
        }

        private void FillAddressList()
        {
            List<string> list = new List<string>();
            list.Add("<None>");
            list.Add("Send to all");

            foreach (string mlFile in Directory.GetFiles(Settings2.MailingListFolder, "*.txt").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(String.Format("[{0}]", Path.GetFileNameWithoutExtension(mlFile)));
            }

            IEnumerable<string> addresses = GetLines(ReadAddressBook()).Where(a => EmailHelper.IsValidSingleEmail(a));
            list.AddRange(addresses.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(a => a, StringComparer.OrdinalIgnoreCase));

            this.AddressList.Clear();
            this.AddressList.AddRange(list);
        }

        /// <summary>
        /// The text of the address book file, empty when it is missing. Waits, as EmailHelper
        /// does, while another program holds the file.
        /// </summary>
        private static string ReadAddressBook()
        {
            FileStream fs;

            if (!File.Exists(Settings2.AddressBookFilePath))
            {
                return String.Empty;
            }

            while ((fs = Util.TryOpenFile(Settings2.AddressBookFilePath, FileAccess.Read, FileShare.ReadWrite)) == null)
            {
                Thread.Sleep(250);
            }

            using (StreamReader sr = new StreamReader(fs))
            {
                return sr.ReadToEnd();
            }
        }

        private static IEnumerable<string> GetLines(string text)
        {
            return text.Split('\n').Select(l => l.Trim());
        }

        /// <summary>
        /// Appends to the address book file each single valid address in the delimited text that
        /// it doesn't hold yet, ignoring case. Lists, "Send to all" and "&lt;None&gt;" are no
        /// single address, so they are not added. The file is created when it is missing.
        /// </summary>
        public void AddToAddressBook(string addresses)
        {
            string text = ReadAddressBook();
            List<string> known = GetLines(text).ToList();
            StringBuilder sb = new StringBuilder();

            foreach (string entry in EmailHelper.GetEmailAddressArray(addresses))
            {
                string email = entry.Trim();
                if (EmailHelper.IsValidSingleEmail(email) && !known.Contains(email, StringComparer.OrdinalIgnoreCase))
                {
                    known.Add(email);
                    sb.AppendLine(email);
                }
            }

            if (sb.Length > 0)
            {
                // A last line without its line break gets one first.
                if (text.Length > 0 && !text.EndsWith("\n"))
                {
                    sb.Insert(0, Environment.NewLine);
                }

                File.AppendAllText(Settings2.AddressBookFilePath, sb.ToString());
            }
        }
    }
}
