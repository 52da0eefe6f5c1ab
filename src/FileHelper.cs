using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TalkMail
{
    public class FileHelper
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern int GetShortPathName(string longPath, StringBuilder shortPath, int bufferSize);

        /// <summary>
        /// Shortens the path to at most maxLength characters, keeping its file name at the end.
        /// </summary>
        public static string TruncatePath(string path, int maxLength)
        {
            if (path.Length <= maxLength)
            {
                return path;
            }

            string fileName = Path.GetFileName(path);
            string ellipsis = "..." + Path.DirectorySeparatorChar;
            int headLength = maxLength - ellipsis.Length - fileName.Length;

            if (headLength < 0)
            {
                return path.Substring(path.Length - maxLength);
            }

            return path.Substring(0, headLength) + ellipsis + fileName;
        }

        /// <summary>
        /// A readable size, such as "3.9 KB" for 4000 bytes.
        /// </summary>
        public static string GetFileSize(long bytes)
        {
            if (bytes < 1024)
            {
                return String.Format("{0} bytes", bytes);
            }

            if (bytes < 1024 * 1024)
            {
                return String.Format("{0:0.0} KB", bytes / 1024.0);
            }

            return String.Format("{0:0.0} MB", bytes / (1024.0 * 1024.0));
        }

        /// <summary>
        /// The short (8.3) form of the path, which MCI commands take without quotes.
        /// </summary>
        public static string GetShortPathName(string path)
        {
            StringBuilder shortPath = new StringBuilder(260);
            GetShortPathName(path, shortPath, shortPath.Capacity);

            return shortPath.ToString();
        }

        /// <summary>
        /// Clears the read-only attribute that sent records carry, then deletes the file.
        /// </summary>
        public static void DeleteReadOnly(string path)
        {
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }
    }
}
