using System.IO;

namespace TalkMail
{
    public class Util
    {
        /// <summary>
        /// Returns the open stream, or null while the file is in use elsewhere.
        /// </summary>
        public static FileStream TryOpenFile(string filePath, FileAccess fileAccess, FileShare fileShare)
        {
            try
            {
                return new FileStream(filePath, FileMode.Open, fileAccess, fileShare);
            }
            catch (IOException)
            {
                return null;
            }
        }
    }
}
