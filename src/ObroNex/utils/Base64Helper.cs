using System;
using System.Text;

namespace ObroNex.utils
{
    public class Base64Helper
    {
        /// <summary>
        /// The UTF-8 text of a base64 string.
        /// </summary>
        public static string Base64Decode(string data)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(data));
        }
    }
}
