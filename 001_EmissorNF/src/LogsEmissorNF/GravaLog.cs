/*
 * Appends one line per call to a per-day log file in the folder given by GetDiretorios.getLogs.
 * The file is named from strNomeArquivo plus the date, with no extension. Any failure is rethrown
 * to the caller instead of returning false.
 */
using System;
using System.IO;

namespace LogsEmissorNF
{    
    public class GravaLog
    {
        private static string caminhoExe = string.Empty;

        public static bool Log(string strMensagem, string strNomeArquivo = "EmissorNF")
        {
            try
            {
                string sDirLogs = EmissorNF.GetDiretorios.getLogs();
                // ddMMyyyy puts the day first, so "EmissorNF" becomes EmissorNF_ followed by eight
                // digits, and a new file starts each day.
                strNomeArquivo = strNomeArquivo + "_" + System.DateTime.Now.ToString("ddMMyyyy");
                caminhoExe = sDirLogs;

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
                // Each entry reads |date|time|message|, with the date as dd/MM/yyyy and the time
                // as 24-hour HH:mm:ss.
                txtWriter.WriteLine("|" + System.DateTime.Now.ToString("dd/MM/yyyy") + "|" + System.DateTime.Now.ToString("HH:mm:ss") + "|" + logMensagem + "|");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
