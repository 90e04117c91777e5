using System;

namespace NorleNix
{
    public class Arquitetura
    {
        public static int GetOSArchitecture()
        {
            // A 32-bit process on a 64-bit system finds the system's architecture in
            // PROCESSOR_ARCHITEW6432, and its own in PROCESSOR_ARCHITECTURE.
            string pa = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ?? Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            // An unset variable counts as 32 bits, and any value starting with x86, in any letter
            // case, gives 32; every other value gives 64.
            return ((String.IsNullOrEmpty(pa) || String.Compare(pa, 0, "x86", 0, 3, true) == 0) ? 32 : 64);
        }
    }
}
