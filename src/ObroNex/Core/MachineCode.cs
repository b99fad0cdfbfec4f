using System;

namespace ObroNex.Core
{
    public class MachineCode
    {
        /// <summary>
        /// This machine's id: its name, upper-cased.
        /// </summary>
        public static string GetMachineCodeString()
        {
            return Environment.MachineName.ToUpperInvariant();
        }
    }
}
