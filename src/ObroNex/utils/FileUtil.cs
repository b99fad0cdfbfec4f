using LanvaRix.CAD.Utils;
using System.IO;

namespace ObroNex.utils
{
    public class FileUtil
    {
        /// <summary>
        /// Uppercase hex MD5 of the file, the form that is uploaded as a drawing's hash and compared with it.
        /// </summary>
        public static string MD5(string path)
        {
            return SecurityUtil.GetFileMD5(path);
        }

        /// <summary>
        /// True when another handle holds the file open, so it cannot be opened alone.
        /// </summary>
        public static bool IsUsed(string path)
        {
            if (!File.Exists(path)) return false;
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
        }

        public static void HideDir(string path)
        {
            var dir = new DirectoryInfo(path);
            dir.Attributes |= FileAttributes.Hidden;
        }
    }
}
