using System.Collections.Generic;

namespace ObroNex.utils
{
    public class CollectoinUtil
    {
        /// <summary>
        /// Null counts as empty.
        /// </summary>
        public static bool IsEmpty<T>(List<T> list)
        {
            return list == null || list.Count == 0;
        }
    }
}
