/*
 * Runs a window whose timer drives a background loop. On load it starts the API server. On each
 * tick it checks the connection on a worker thread, records the answer in a file and the log, and,
 * when the answer is "OK:", replays the queued contingency NFC-e files through signing, sending
 * and reply handling. The timer is stopped for the whole tick, so one check and its sending round
 * never overlap the next. EnviaContingencia keeps no state between rounds; it reads the issuer
 * settings and the History folders again each time.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace EmissorNF
{
    /// <summary>
    /// Main window: starts the API server (WSServer) and checks the connection every 10 s, writing
    /// the answer ("OK:" or "ERRO:") to Tmp\checknet.txt, which EnviarNF reads in "Automatica";
    /// while the answer is "OK:" it sends the pending contingency documents.
    /// </summary>
    public class EmissorNF : Form
    {
        /// <summary>
        /// 10000 ms. The wait is counted from the end of the previous round, because the tick
        /// restarts the timer only when it has finished.
        /// </summary>
        private readonly Timer TimerNET = new Timer { Interval = 10000 };

        public EmissorNF()
        {
            Text = "EmissorNF";
            TimerNET.Tick += TimerNET_Tick;
            Load += EmissorNF_Load;
        }

        private void EmissorNF_Load(object sender, EventArgs e)
        {
            WSServer.Conect();
            TimerNET.Start();
            // Runs the first check at once instead of waiting a full interval; the tick's first
            // step stops the timer that was just started.
            TimerNET_Tick(sender, e);
        }

        private async void TimerNET_Tick(object sender, EventArgs e)
        {
            // Stopped while the awaits below run, because the form keeps handling messages during
            // an await and would otherwise fire another tick into an unfinished round.
            TimerNET.Stop();
            // The pings block for up to 3 s each, so they run off the window's thread.
            string Retorno = await Task.Run(() => CheckConection.CheckForInternetConnection());
            File.WriteAllText(GetDiretorios.getTmp() + @"\checknet.txt", Retorno);
            LogsEmissorNF.GravaLogNET.Log("VERIFICACAO DE CONEXAO: " + Retorno, "CheckNETEmissorNF");
            if (Retorno == "OK:")
            {
                await Task.Run(() => EnviaContingencia());
            }
            TimerNET.Start();
        }

        /// <summary>
        /// Sends the documents left in History\&lt;CNPJ&gt;\Contingencia\NFCe\, the sales before the
        /// cancellations. An authorised sale (100/150) or a registered cancellation (135) gets its
        /// proc file and leaves the folder; anything else stays for the next round. A cancellation
        /// waits for its sale's authorisation, whose protocol it takes before it is signed.
        /// </summary>
        private static void EnviaContingencia()
        {
            LerXML XMLEMISSOR = new LerXML();
            string CNPJ = XMLEMISSOR.LeituraEmissorNF("CNPJEmitente");
            string History = Path.Combine(GetDiretorios.getLocal() + "History", CNPJ.Replace(".", "").Replace("-", "").Replace("/", ""));
            string pasta = Path.Combine(History, "Contingencia", "NFCe");
            if (!Directory.Exists(pasta))
            {
                return;
            }
            // Sales come first in the array, so a cancellation whose sale is authorised earlier in
            // the same loop finds that sale's procNFe without waiting a round.
            string[] pendentes = Directory.GetFiles(pasta, "*-ped-env-lot.xml").Concat(Directory.GetFiles(pasta, "*-ped-can.xml")).ToArray();
            if (pendentes.Length == 0)
            {
                return;
            }
            string caminhoCert = XMLEMISSOR.LeituraEmissorNF("CertA1Emitente");
            string senhaCert = XMLEMISSOR.LeituraEmissorNF("SenhaA1Emitente");
            if (!File.Exists(caminhoCert))
            {
                LogsEmissorNF.GravaLogEnvioContingencia.Log("CERTIFICADO NAO LOCALIZADO!");
                return;
            }
            // Loaded once for every file in the round and used only for sending; signing is given
            // the path and password instead.
            X509Certificate2 certificado = new X509Certificate2(caminhoCert, senhaCert);

            foreach (string arquivo in pendentes)
            {
                try
                {
                    bool venda = arquivo.EndsWith("-ped-env-lot.xml");
                    // A pending file's name holds no digits except the 44-digit key, so keeping
                    // only the digits yields the key.
                    string chave = string.Join("", Path.GetFileName(arquivo).Where(char.IsDigit));
                    LogsEmissorNF.GravaLogEnvioContingencia.Log((venda ? "ENVIO VENDA EM CONTINGENCIA " : "ENVIO CANCELAMENTO EM CONTINGENCIA ") + chave);

                    XmlDocument documento = new XmlDocument();
                    documento.Load(arquivo);
                    // A file that already has a Signature element goes straight to sending, so a
                    // file signed in a round whose sending failed is not signed again.
                    if (documento.GetElementsByTagName("Signature").Count == 0)
                    {
                        if (!venda)
                        {
                            string procNFe = Path.Combine(History, "EmissorNF", "Autorizadas", chave + "-procNFe.xml");
                            if (!File.Exists(procNFe))
                            {
                                LogsEmissorNF.GravaLogEnvioContingencia.Log("VENDA AINDA NAO AUTORIZADA: " + chave);
                                continue;
                            }
                            // The protocol is written and saved before signing, because the
                            // signing call reads the file from disk and the signature must cover
                            // the final nProt.
                            documento.GetElementsByTagName("nProt")[0].InnerText = RetornoSefaz.ExtrairPROTOCOLOXML(procNFe, "2");
                            documento.Save(arquivo);
                        }
                        string RetornoAss = ComandosNF.AssinaturaXMLNF(arquivo, caminhoCert, senhaCert, "2", venda ? "infNFe" : "infEvento");
                        if (!RetornoAss.StartsWith("|OK:|"))
                        {
                            LogsEmissorNF.GravaLogEnvioContingencia.Log("FALHA NA ASSINATURA " + chave + ": " + RetornoAss.Split('|')[3]);
                            continue;
                        }
                        LogsEmissorNF.GravaLogEnvioContingencia.Log("ASSINADO " + chave);
                    }

                    string[] RetornoEnvia = ComandosNF.EnviaXMLNF(arquivo, XMLEMISSOR.LeituraEmissorNF("UFEmitente"), XMLEMISSOR.LeituraEmissorNF("AmbienteWS"), certificado, CNPJ, "2", "65-NFCe", venda ? "Autorizacao" : "RecepcaoEvento").Result.Split('|');
                    // An empty reply text counts as a failed call; the file stays queued for the
                    // next round.
                    if (RetornoEnvia[1] != "OK:" || RetornoEnvia[2] == "")
                    {
                        LogsEmissorNF.GravaLogEnvioContingencia.Log("FALHA DE COMUNICACAO COM A SEFAZ: " + RetornoEnvia[3]);
                        continue;
                    }
                    // A null extract becomes an empty string. Fields 2 and 3 of LerXML's result
                    // are the status code and its message.
                    string[] RetornoNF = RetornoSefaz.LerXML(RetornoSefaz.ExtrairMSGXML(RetornoEnvia[2], RetornoEnvia[3], "2", "") ?? "", "2").Split('|');
                    LogsEmissorNF.GravaLogEnvioContingencia.Log("RETORNO SEFAZ " + chave + ": " + RetornoNF[2] + "-" + RetornoNF[3]);
                    if (venda ? RetornoNF[2] == "100" || RetornoNF[2] == "150" : RetornoNF[2] == "135")
                    {
                        string proc = venda ? GeraXML.GravaRetornoVendasXMLNFCe(chave, CNPJ) : GeraXML.GravaRetornoCancelamentoXMLNFCe(chave, CNPJ);
                        // The file is deleted only after the proc file is written, because the
                        // proc builders read this pending file. If they throw, the catch logs the
                        // error and the file stays queued.
                        File.Delete(arquivo);
                        LogsEmissorNF.GravaLogEnvioContingencia.Log("GRAVADO " + proc + " E RETIRADO DA CONTINGENCIA");
                    }
                }
                catch (Exception ex)
                {
                    // Line breaks are stripped so each failure stays on one log line; the loop
                    // then moves on to the next file.
                    LogsEmissorNF.GravaLogEnvioContingencia.Log("FALHA NO ENVIO DE " + Path.GetFileName(arquivo) + ": " + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""));
                }
            }
        }
    }
}
