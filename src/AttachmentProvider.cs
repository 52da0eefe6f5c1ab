/*
 * Keeps the list of files to attach to a voice mail and checks each new path against a limit of
 * three files and a size of 5 MB. Callers ask CanAddMoreAttachment, AttachmentExist and
 * AttachmentSizeOk before calling Add; Add and Remove check nothing and never touch the disk.
 * Paths are compared as exact, case-sensitive strings, so two spellings of one file count as two
 * entries.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TalkMail
{
    /// <summary>
    /// The files attached to the voice mail, by full path.
    /// </summary>
    public class AttachmentProvider
    {
        #region Constants

        /// <summary>
        /// MainWindow lays out at most three attachment rows.
        /// </summary>
        const int maxAttachmentCount = 3;
        /// <summary>
        /// In megabytes.
        /// </summary>
        const int maxAttachmentFileSize = 5;

        #endregion

        #region Properties

        public IList<string> AttachmentList
        {
            get;
            private set;
        }

        public int CurrentAttachmentCount
        {
            get
            {
                return this.AttachmentList.Count;
            }
        }

        #endregion

        #region Constructor

        public AttachmentProvider()
        {
            this.AttachmentList = new List<string>();
        }

        #endregion

        public bool CanAddMoreAttachment(out string error)
        {
            error = String.Empty;

            // The >= lets the check pass while 0, 1 or 2 files are held and fail from the third
            // on, matching the three attachment rows.
            if (this.CurrentAttachmentCount >= maxAttachmentCount)
            {
                error = String.Format("You cannot attach more than {0} files.", maxAttachmentCount);
                return false;
            }

            return true;
        }

        public bool AttachmentExist(string filePath)
        {
            return this.AttachmentList.Contains(filePath);
        }

        public bool AttachmentSizeOk(string filePath, out string error)
        {
            error = String.Empty;

            // 5 * 1024 * 1024 is 5,242,880 bytes: a file of exactly that size passes and one byte
            // more fails. FileInfo.Length throws when the path does not exist.
            if (new FileInfo(filePath).Length > maxAttachmentFileSize * 1024 * 1024)
            {
                error = String.Format("Attachment file size cannot exceed {0} Mb. Please choose another file.", maxAttachmentFileSize);
                return false;
            }

            return true;
        }

        public int GetAttachmentIndex(string filePath)
        {
            return this.AttachmentList.IndexOf(filePath);
        }

        /// <summary>
        /// List.Remove drops only the first match and shifts every later entry down one index, so
        /// the rows after it move up.
        /// </summary>
        public void Remove(string filePath)
        {
            this.AttachmentList.Remove(filePath);
        }

        public void Add(string filePath)
        {
            this.AttachmentList.Add(filePath);
        }
    }
}
