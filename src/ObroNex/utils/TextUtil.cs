using System;

namespace ObroNex.utils
{
    public class TextUtil
    {
        /// <summary>
        /// The received bytes without the zeros that fill the rest of the buffer.
        /// </summary>
        public static byte[] ByteCut(byte[] data)
        {
            int length = data.Length;
            while (length > 0 && data[length - 1] == 0)
            {
                length--;
            }
            byte[] result = new byte[length];
            Array.Copy(data, result, length);
            return result;
        }
    }
}
