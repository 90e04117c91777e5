/*
 * Appends one pipe-delimited line per message to a daily log file in the logs directory, prefixing
 * store and PDV numbers read from the PDV XML file.
 */
using System;
using System.IO;

namespace NorleNix
{
    public class ClasseLog
    {
        public class RegistraLogTEF
        {

            public static bool Log(string strMensagem, string strNomeArquivo = "NorleNix")
            {
                try
                {
                    string diretorio = GetDiretorios.getLogs();

                    // Each name gets one file per day: the default becomes NorleNix_ followed by
                    // the ddMMyyyy digits, with no extension.
                    strNomeArquivo = (strNomeArquivo + "_" + DateTime.Now.ToString("ddMMyyyy"));
                    caminhoExe = diretorio;
                    string path = System.IO.Path.Combine(caminhoExe, strNomeArquivo);

                    if (!System.IO.File.Exists(path))
                    {
                        System.IO.FileStream fs = File.Create(path);
                        fs.Close();
                        fs.Dispose();
                    }

                    // AppendText opens in append mode, so earlier lines of the day are kept; the
                    // using block disposes the writer even if AppendLog throws.
                    using (StreamWriter w = System.IO.File.AppendText(path))
                    {
                        AppendLog(strMensagem, w);
                        w.Close();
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

                    // Reads pdv.xml twice for each line logged, so a missing file or attribute
                    // makes every Log call throw.
                    DadosPDV loja = new DadosPDV();

                    string loja_numero = loja.Ler("loja", "numero");
                    string pdv_numero = loja.Ler("pdv", "numero");
                    txtWriter.WriteLine("|" + loja_numero + "|" + pdv_numero + "|" + DateTime.Now.ToString("dd/MM/yyyy") + "|" + DateTime.Now.ToString("HH:mm:ss") + "|" + logMensagem + "|");

                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }


            private static string caminhoExe = string.Empty;
        }
    }
}
