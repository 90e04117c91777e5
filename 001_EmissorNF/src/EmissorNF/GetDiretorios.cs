using System;
using System.IO;

namespace EmissorNF
{
    class GetDiretorios
    {
        /// <summary>
        /// BaseDirectory ends with a path separator, which lets the callers below concatenate
        /// folder names directly.
        /// </summary>
        public static string getLocal()
        {
            return AppDomain.CurrentDomain.BaseDirectory.ToString();
        }

        public static string getLogs()
        {
            // Resolves to <exe folder>\Log\EmissorNF; CreateDirectory does nothing when the folder
            // already exists. It gets the platform's separator, since it takes a backslash as part
            // of a name where that is not the separator.
            string caminholog = getLocal() + "Log\\EmissorNF";
            if (!File.Exists(caminholog)) { Directory.CreateDirectory(caminholog.Replace('\\', Path.DirectorySeparatorChar)); }
            return caminholog;
        }

        public static string getTmp()
        {
            // Resolves to <exe folder>\Tmp and is created on demand.
            string caminhotmp = getLocal() + "Tmp";
            if (!File.Exists(caminhotmp)) { Directory.CreateDirectory(caminhotmp); }
            return caminhotmp;
        }
    }
}
