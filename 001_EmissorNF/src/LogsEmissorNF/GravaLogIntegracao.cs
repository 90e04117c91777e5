/*
 * Keeps integration messages apart from the main log. The default name IntegracaoEmissorNF plus
 * the day's ddMMyyyy stamp names a file in the shared log folder. ComandosNF writes here when
 * TipoMSG is "2". Every call appends one line and closes the file again, and errors are rethrown
 * to the caller.
 */
using System;
using System.IO;

namespace LogsEmissorNF
{
    public class GravaLogIntegracao
    {
        private static string caminhoExe = string.Empty;

        public static bool Log(string strMensagem, string strNomeArquivo = "IntegracaoEmissorNF")
        {
            try
            {
                string sDirLogs = EmissorNF.GetDiretorios.getLogs();
                // The date suffix starts a new file each day; a caller passing its own name gets
                // the same suffix.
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
                // Pipe-delimited line: date, 24-hour time, then the message.
                txtWriter.WriteLine("|" + System.DateTime.Now.ToString("dd/MM/yyyy") + "|" + System.DateTime.Now.ToString("HH:mm:ss") + "|" + logMensagem + "|");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
