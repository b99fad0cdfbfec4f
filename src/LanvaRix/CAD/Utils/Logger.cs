using System;
using Newtonsoft.Json;

namespace LanvaRix.CAD.Utils
{
    public class Logger
    {
        #region error

        /// <summary>
        /// Never throws, so it can be called from any catch block.
        /// </summary>
        public static void LogError(string message, string param = "", Exception exception = null)
        {
                // Logging disabled
        }

        #endregion
    }
}
