/*
 * Reads values from an INI file in a network share built from two settings, through the Windows
 * profile API, so it runs only on Windows. The static LerINI helpers build a new ProcessoIni on
 * each call. The constructor resolves the file path once, and every read then passes that path to
 * GetPrivateProfileString.
 */
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace EmissorNF
{
    public class LerINI
    {
        public static string LerValor(string arquivoTXT, string nomeTag, string nomeChave)
        {
            ProcessoIni IniFile = new ProcessoIni(arquivoTXT);
            // ProcessoIni takes the key before the section, so nomeChave and nomeTag swap places
            // here; nomeTag is the section.
            return IniFile.LerValor(arquivoTXT, nomeChave, nomeTag);
        }

        public static bool ExisteValor(string arquivoTXT, string nomeTag, string nomeChave)
        {
            ProcessoIni IniFile = new ProcessoIni(arquivoTXT);
            return IniFile.ExisteChave(arquivoTXT, nomeChave, nomeTag);
        }


        public static bool ExisteConteudo(string arquivoTXT, string nomeTag, string nomeChave, string Valor)
        {
            ProcessoIni IniFile = new ProcessoIni(arquivoTXT);
            return IniFile.ExisteValor(arquivoTXT, nomeChave, Valor, nomeTag);
        }
    }

    public class ProcessoIni
    {
        private string caminhoArquivo; 

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern long WritePrivateProfileString(string Section,
            string Key, string Value, string FilePath);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string Section, string Key,
            string Default, StringBuilder RetVal, int Size, string FilePath);

        public ProcessoIni(string nomeArquivoIni, string IniPath = null)
        {
            LerXML LerXML = new LerXML();
            // With IPEmissor "HOST" and EntradaTXT "PASTA", this gives \\HOST\PASTA\, a UNC share
            // path.
            string ipEmissorDados = @"\\" + LerXML.LeituraEmissorNF("IPEmissor") + @"\" + LerXML.LeituraEmissorNF("EntradaTXT") + @"\";

            caminhoArquivo = Path.Combine(ipEmissorDados, nomeArquivoIni);

            // When the file is missing in that folder, the parent folder is tried once, with no
            // further check that it exists there. The trailing separator goes first, or GetParent
            // gives the same folder; a share root has no parent, and the folder stays.
            if (!File.Exists(caminhoArquivo))
            {
                ipEmissorDados = (Directory.GetParent(ipEmissorDados.TrimEnd('\\', '/')) ?? new DirectoryInfo(ipEmissorDados)).FullName;
                caminhoArquivo = Path.Combine(ipEmissorDados, nomeArquivoIni);
            }
        }

        public string LerValor(string nomeArquivoIni, string Chave, string Sessao = null)
        {
            var sbRetVal = new StringBuilder(255);
            // A missing section or key yields the empty default. The 255-char buffer holds at most
            // 254 characters, so longer values are cut. With no section given, the file name is
            // used as the section name.
            GetPrivateProfileString(Sessao ?? nomeArquivoIni, Chave, "", sbRetVal, 255, caminhoArquivo);

            return sbRetVal.ToString();
        }

        public bool ExisteChave(string nomeArquivoIni, string Chave, string Sessao = null)
        {
            // A key that exists with an empty value counts as absent, since only the length is
            // checked.
            return (LerValor(nomeArquivoIni, Chave, Sessao).Length > 0);
        }


        public bool ExisteValor(string nomeArquivoIni, string Chave, string Valor, string Sessao = null)
        {
            bool retorno = false;
            string valorQuery = LerValor(nomeArquivoIni, Chave, Sessao);

            // Exact, case-sensitive string comparison.
            if (valorQuery == Valor)
            {
                retorno = true;
            }
            else {
                retorno = false;            
            }

            return retorno;
        }
   }
}
