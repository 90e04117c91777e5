/*
 * Writes contingency-send messages to their own daily file in the same log folder as the other
 * writers. The file is named EnvioContingenciaEmissorNF_ plus ddMMyyyy, unless another name is
 * passed. Each call opens the file, appends a single line and closes it. Exceptions are rethrown,
 * so true is the only value returned.
 */
using System;
using System.IO;

namespace LogsEmissorNF
{
    public class GravaLogEnvioContingencia
    {
        /// <summary>
        /// Reassigned to the log folder on every call; it only carries the path into the Combine
        /// below.
        /// </summary>
        private static string caminhoExe = string.Empty;

        public static bool Log(string strMensagem, string strNomeArquivo = "EnvioContingenciaEmissorNF")
        {
            try
            {
                string sDirLogs = EmissorNF.GetDiretorios.getLogs();
                strNomeArquivo = strNomeArquivo + "_" + System.DateTime.Now.ToString("ddMMyyyy");
                caminhoExe = sDirLogs;

                // sets the file path and creates the file if it does not already exists
                string filepath = System.IO.Path.Combine(caminhoExe, strNomeArquivo);
                if (!File.Exists(filepath))
                {
                    FileStream fs = File.Create(filepath);
                    fs.Close();
                    fs.Dispose();
                }

                using (StreamWriter strmWr = System.IO.File.AppendText(filepath))
                {
                    AppendLog(strMensagem, strmWr);
                    strmWr.Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        private static void AppendLog(string logMensagem, TextWriter txtWriter)
        {
            try
            {
                // Line layout: |dd/MM/yyyy|HH:mm:ss|message|.
                txtWriter.WriteLine("|" + System.DateTime.Now.ToString("dd/MM/yyyy") + "|" + System.DateTime.Now.ToString("HH:mm:ss") + "|" + logMensagem + "|");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
