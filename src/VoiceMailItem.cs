using System;
using System.Collections.ObjectModel;
using System.IO;

namespace TalkMail
{
    /// <summary>
    /// A recorded voice mail file in Settings2.VoiceFileDirLong.
    /// </summary>
    public class VoiceMailItem
    {
        #region Properties

        /// <summary>
        /// VoiceListControl blanks and restores this to make the name blink.
        /// </summary>
        public string FilePath
        {
            get;
            set;
        }

        public string FileName
        {
            get
            {
                return Path.GetFileName(this.FilePath);
            }
        }

        /// <summary>
        /// The path, never blanked. It is what gets sent.
        /// </summary>
        public string FilePathConstant
        {
            get;
            set;
        }

        /// <summary>
        /// In whole seconds.
        /// </summary>
        public int Duration
        {
            get;
            set;
        }

        public string DurationString
        {
            get;
            set;
        }

        public string Size
        {
            get;
            set;
        }

        public SentStatus IsSent
        {
            get;
            set;
        }

        public DateTime RecordDateTime
        {
            get;
            set;
        }

        #endregion

        #region Constructor

        /// <summary>
        /// A new recording, named from the date and time of recording.
        /// </summary>
        public VoiceMailItem()
        {
            this.RecordDateTime = DateTime.Now;
            string name = this.RecordDateTime.ToString("yyyy-MM-dd HH.mm.ss");
            string path = Path.Combine(Settings2.VoiceFileDirLong, String.Format("{0}.{1}", name, Settings2.VoiceFileExtension));

            for (int i = 2; File.Exists(path); i++)
            {
                path = Path.Combine(Settings2.VoiceFileDirLong, String.Format("{0} ({1}).{2}", name, i, Settings2.VoiceFileExtension));
            }

            this.FilePath = this.FilePathConstant = path;
            this.DurationString = GetDurationString(this.Duration);
            this.Size = FileHelper.GetFileSize(0);
            this.IsSent = SentStatus.Blank;
        }

        private VoiceMailItem(FileInfo fileInfo)
        {
            this.FilePath = this.FilePathConstant = fileInfo.FullName;
            this.RecordDateTime = fileInfo.CreationTime;
            this.IsSent = File.Exists(GetSentFilePath(fileInfo.FullName)) ? SentStatus.Sent : SentStatus.Blank;
            RefreshDurationAndSize();
        }

        #endregion

        public static ObservableCollection<VoiceMailItem> GetAllVoiceMailItems()
        {
            ObservableCollection<VoiceMailItem> items = new ObservableCollection<VoiceMailItem>();

            foreach (FileInfo fi in new DirectoryInfo(Settings2.VoiceFileDirLong).GetFiles("*." + Settings2.VoiceFileExtension))
            {
                items.Add(new VoiceMailItem(fi));
            }

            return items;
        }

        /// <summary>
        /// Minutes and seconds, such as "01:05" for 65.
        /// </summary>
        public static string GetDurationString(int seconds)
        {
            return String.Format("{0:00}:{1:00}", seconds / 60, seconds % 60);
        }

        /// <summary>
        /// The sent record that EmailClient.CreateSentFile writes for the voice file.
        /// </summary>
        private static string GetSentFilePath(string voiceFilePath)
        {
            return Path.Combine(Settings2.SentVoiceFileDirLong, String.Format("{0}.{1}", Path.GetFileNameWithoutExtension(voiceFilePath), Settings2.VoiceFileSentExtension));
        }

        public void RefreshDurationAndSize()
        {
            this.Duration = SoundPlayer.GetSoundFileDuration(this.FilePathConstant);
            this.DurationString = GetDurationString(this.Duration);
            this.Size = FileHelper.GetFileSize(File.Exists(this.FilePathConstant) ? new FileInfo(this.FilePathConstant).Length : 0);
        }

        /// <summary>
        /// Renames the voice file and its sent record. Returns the name now in use: the old one
        /// when the new name is empty, not a valid file name, or taken.
        /// </summary>
        public string RenameFile(string newName, string oldName)
        {
            newName = newName.Trim();
            if (newName == String.Empty || newName.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
            {
                return oldName;
            }

            if (!newName.EndsWith("." + Settings2.VoiceFileExtension, StringComparison.OrdinalIgnoreCase))
            {
                newName += "." + Settings2.VoiceFileExtension;
            }

            string newPath = Path.Combine(Path.GetDirectoryName(this.FilePathConstant), newName);
            if (File.Exists(newPath))
            {
                return oldName;
            }

            try
            {
                File.Move(this.FilePathConstant, newPath);
            }
            catch
            {
                return oldName;
            }

            string sentFilePath = GetSentFilePath(this.FilePathConstant);
            if (File.Exists(sentFilePath))
            {
                File.Move(sentFilePath, GetSentFilePath(newPath));
            }

            this.FilePath = this.FilePathConstant = newPath;

            return newName;
        }

        /// <summary>
        /// Deletes the temporary "&lt;voice file&gt;.txt" beside the voice file.
        /// </summary>
        public static void DeleteSentVoicemailText(string voiceFilePath)
        {
            string textFilePath = voiceFilePath + ".txt";
            if (File.Exists(textFilePath))
            {
                File.Delete(textFilePath);
            }
        }
    }

    /// <summary>
    /// Records whether recording or playback was going on when a pause began.
    /// </summary>
    public enum LastActionBeforePause
    {
        Record = 1,
        Play = 2,
    }

    /// <summary>
    /// Values start at 1, so a zero value is not a named member.
    /// </summary>
    public enum SentStatus
    {
        NotSent = 1,
        Sent = 2,
        Sending = 3,
        Blank = 4,
    }
}
