using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace LanvaRix.CAD.Utils
{
    public class SecurityUtil
    {
        /// <summary>
        /// Returns the uppercase hex SHA-1 of the file, 40 characters. A missing file throws from
        /// the stream constructor.
        /// </summary>
        public static string GetFileHash(string filePath)
        {
            try
            {
                SHA1 sha = SHA1.Create();
                FileStream streamR = new FileStream(filePath, FileMode.Open);
                byte[] hash = sha.ComputeHash(streamR);
                streamR.Close();
                return BitConverter.ToString(hash).Replace("-", "");
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public static string GetFileMD5(string filePath)
        {
            try
            {
                FileStream streamR = new FileStream(filePath, FileMode.Open);

                MD5CryptoServiceProvider md5Provider=new MD5CryptoServiceProvider ();

                byte[] fileMD5 = md5Provider.ComputeHash(streamR);

                streamR.Close();

                StringBuilder fileMD5Sb = new StringBuilder();
                for (short i = 0; i < fileMD5.Length; i++)
                {
                    // "x2" keeps leading zeros, so 0x0A becomes 0a and the result is always 32
                    // characters before upper-casing.
                    fileMD5Sb.Append(fileMD5[i].ToString("x2"));
                }

                return fileMD5Sb.ToString().ToUpper();
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
