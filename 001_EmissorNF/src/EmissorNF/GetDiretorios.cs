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
            string caminhoexe = AppDomain.CurrentDomain.BaseDirectory.ToString();
            return caminhoexe;
        }

        public static string getLogs()
        {
            // Resolves to <exe folder>\Log\EmissorNF; CreateDirectory does nothing when the folder
            // already exists.
            string caminholog = getLocal() + "Log\\EmissorNF";
            if (!File.Exists(caminholog)) { Directory.CreateDirectory(caminholog); }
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
