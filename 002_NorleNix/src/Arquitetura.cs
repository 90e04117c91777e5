using System;

namespace NorleNix
{
    public class Arquitetura
    {
        public static int GetOSArchitecture()
        {
            string pa = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            // An unset variable counts as 32 bits, and any value starting with x86, in any letter
            // case, gives 32; every other value gives 64.
            return ((String.IsNullOrEmpty(pa) || String.Compare(pa, 0, "x86", 0, 3, true) == 0) ? 32 : 64);
        }
    }
}
