/*
 * Runs a local HTTP endpoint on port 8689. It turns pipe-delimited request bodies into
 * fiscal-document commands and answers each with a pipe-delimited status line. Conect starts
 * ListenWSServer on a background thread, whose loop splits each body into command, model and
 * Base64 data and writes the decoded data to a temporary INI file. A first switch builds an
 * initial result, then an if-chain checks it, signs and sends XML to SEFAZ or stores it for
 * contingency, and fills RetornoComando. Requests are served strictly one after another, which the
 * shared static fields rely on, and restart or exit run only after the reply is written.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using System.Linq;

namespace EmissorNF
{
    /// <summary>
    /// Keeps every piece of per-request state in public static fields rather than locals. Each
    /// field therefore holds whatever the most recent request left in it until the next request
    /// overwrites it. Code elsewhere that reads these fields sees the last handled command's
    /// values, never a per-caller copy.
    /// </summary>
    public class WSServer
    {
        public static string sRetorno = null;
        public static string sComando = null;
        /// <summary>
        /// Holds the first-stage result of the command switch, later overwritten by signing and
        /// send results. It is a pipe-delimited string whose split puts the status token ("OK:" or
        /// an error token) at index 1, a file path or code at index 2 and content or message at
        /// index 3. For example "|OK:|0000000|EMISSORNF OK|RETORNO:OK||" splits to "", "OK:",
        /// "0000000", "EMISSORNF OK", "RETORNO:OK", "", "".
        /// </summary>
        public static string ResultadoNF = null;
        /// <summary>
        /// Holds the certificate file path. It is reloaded from the emitter configuration only when
        /// TipoCertificadoEmitente is "A1". For any other type the value left by an earlier request
        /// is used, or null on the first one. File.Exists(null) returns false, so in that case
        /// every certificate check below answers CERTIFICADO NAO LOCALIZADO.
        /// </summary>
        public static string caminhoCert = null;
        /// <summary>
        /// Holds the exact text written back as the response body at the end of each loop pass.
        /// Every branch of the try, and the catch, assigns it, so each request gets a reply built
        /// during that request. It is converted to UTF-8 bytes just before the write.
        /// </summary>
        public static string RetornoComando = null;
        /// <summary>
        /// Holds the certificate password, paired with caminhoCert. Both come from the same
        /// configuration read under the "A1" check, and both are passed together to the
        /// X509Certificate2 constructor and to the signing call.
        /// </summary>
        public static string senhaCert = null;
        /// <summary>
        /// Holds the status token parsed from the latest pipe result, whether from generation,
        /// signing or sending. Every stage compares it with "OK:" before going on. On failure it is
        /// echoed as the first field of the reply, so the caller sees the same token that the
        /// failing stage returned.
        /// </summary>
        public static string StatusNF = null;
        /// <summary>
        /// Holds the XML file path from the latest pipe result. Each stage replaces it with the
        /// path its own output was written to. Signing may return a new path, and sending returns
        /// the path of the response file, which ExtrairMSGXML then reads.
        /// </summary>
        public static string CaminhoXML = null;
        /// <summary>
        /// Holds the XML text or error message from the latest pipe result. On a failing stage it
        /// becomes the message field of the reply. On a successful SEFAZ answer with an accepted
        /// status it is replaced by the text of the stored result XML, which is then Base64-encoded
        /// into the reply.
        /// </summary>
        public static string ConteudoXML = null;
        /// <summary>
        /// Holds the last certificate loaded. It is rebuilt from caminhoCert and senhaCert before
        /// each send or signing path and handed to EnviaXMLNF. A previous request's certificate
        /// object stays referenced here until the next load replaces it.
        /// </summary>
        public static X509Certificate2 certificado;
        
        /// <summary>
        /// Returns at once after starting the listener thread. The caller's thread is never blocked
        /// by the endless accept loop inside ListenWSServer.
        /// </summary>
        public static void Conect()
        {
            var t = new Thread(ListenWSServer);
            // A background thread does not keep the process alive. When the application's
            // foreground threads end, the listener ends with it, without needing a stop call.
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Accepts and answers requests forever; it returns only when HttpListener is unsupported.
        /// Each pass reads the body, runs the command inside a try, writes RetornoComando as the
        /// response, then applies a requested restart or exit. The await calls inside one pass
        /// finish before the next GetContext, so a second request waits until the first has been
        /// fully answered.
        /// </summary>
        private static async void ListenWSServer()
        {
            // Set to "SIM" by the FecharEmissorNF command and checked only after the reply is
            // sent. It is declared outside the loop, so it is never cleared between requests. The
            // exit that follows ends the loop anyway.
            string FechaEmissorNF = "";
            // Set to "SIM" by the AtualizarEmissorNF command. After the reply is written it
            // triggers Application.Restart. Like the close flag, it lives outside the loop and is
            // not cleared between requests.
            string RestartEmissorNF = "";
            // Model string passed to send, event and signing calls. It is reset to "" for each
            // request before the model switch, so a request with an unknown model never inherits
            // the previous request's model.
            string ModNF = "";
            // Path of the temporary INI file holding the decoded request data. INI readers and
            // ConverteINIVendaNF read this path. It stays "" when the request carries no data
            // field.
            string name_arq = "";

            // HttpListener needs operating-system support. Without it the method logs the fact and
            // returns, so no endpoint runs while the rest of the application keeps going.
            if (!System.Net.HttpListener.IsSupported)
            {
                LogsEmissorNF.GravaLogIntegracao.Log("SERVIDOR NÃO SUPORTADO NA SUA VERSÃO!!", "IntegracaoEmissorNF");
                return;
            }

            // URI prefixes are required, for example "http://127.0.0.1:8080/index/". Only this
            // machine reaches the API: the listener takes loopback requests alone.
            var prefixes = new List<string> { "http://127.0.0.1:8689/", "http://localhost:8689/" };

            // Create a listener.
            HttpListener listener = new System.Net.HttpListener();

            foreach (string s in prefixes)
            {
                listener.Prefixes.Add(s);
            }

            // Start begins accepting on the registered prefixes. It sits outside the per-request
            // try, so a failure here is not turned into a reply.
            listener.Start();

            LogsEmissorNF.GravaLogIntegracao.Log("SERVIDOR INICIADO ESCUTANDO NA PORTA 8689", "IntegracaoEmissorNF");

            // Each pass handles exactly one request from body read to response close. No other
            // request is read while a SEFAZ call is awaited, which keeps the shared static fields
            // from being overwritten mid-command.
            while (true)
            {
                // Blocks until the next request arrives and returns its context. The same
                // context's Response object is used for the reply at the end of this pass.
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                string documentContents;

                // Reads the whole body as UTF-8 text into documentContents. An empty body yields
                // "", which the pipe check below routes to the welcome reply.
                using (Stream receiveStream = request.InputStream)
                {
                    using (StreamReader readStream = new StreamReader(receiveStream, Encoding.UTF8))
                    {
                        documentContents = readStream.ReadToEnd();
                    }
                }
                // The URL only feeds log lines. Routing depends solely on the body, so any path
                // under the prefix behaves the same.
                Uri UrlRecebida = request.Url;
                string ComandoWEB = documentContents;

                // A failing command is answered with its error, and the next request is still served.
                try
                {
                    // A body must be non-empty and contain at least one pipe to count as a
                    // command. For example the body "ping" skips everything below and receives the
                    // fixed welcome text.
                    if (ComandoWEB != "" && ComandoWEB.Contains("|"))
                    {
                        LogsEmissorNF.GravaLogIntegracao.Log("INICIO INTEGRACAO VIA API", "IntegracaoEmissorNF");
                        // The command sits after the first pipe, so the body must start with a
                        // pipe. "|EnviarNF|NFCe|QUJD|" splits into "", "EnviarNF", "NFCe", "QUJD",
                        // "" (length 5). "EnviarNF|NFCe|QUJD" instead puts "NFCe" in the command
                        // slot and is answered COMANDO INVALIDO.
                        String[] retornoSplit = ComandoWEB.Split('|');
                        // A body without the three fields |Comando|Modelo|Dados| reads as an empty command.
                        if (retornoSplit.Length < 4) retornoSplit = new String[] { "", "", "", "" };
                        // Index 1 is the command name, index 2 the document model ("NFCe" or
                        // "NFe") and index 3 the Base64 data. For "|StatusEmissorNF|NFCe|" the
                        // split has length 4 and the data field is "".
                        String TipoComandoWEB = retornoSplit[1];
                        String ModeloComandoWEB = retornoSplit[2];
                        String ChaveComandoWEB = retornoSplit[3];

                        // An empty command name, whether from an empty slot or from a short body
                        // replaced with blanks, skips all processing. It gets the ERRO LEITURA DO
                        // COMANDO reply further down.
                        if (TipoComandoWEB != "")
                        {
                            // Emitter settings are read once per request into locals that every
                            // branch below uses. These are the webservice version, state code,
                            // environment, CNPJ, certificate type and emission form. SiglaUF and
                            // FormaEmissao also decide which branches run later.
                            LerXML XMLEMISSOR = new LerXML();
                            string VersaoWS = XMLEMISSOR.LeituraEmissorNF("VersaoWS");
                            string SiglaUF = XMLEMISSOR.LeituraEmissorNF("UFEmitente");
                            string AmbienteWS = XMLEMISSOR.LeituraEmissorNF("AmbienteWS");
                            string CNPJEmitente = XMLEMISSOR.LeituraEmissorNF("CNPJEmitente");
                            string TipoCert = XMLEMISSOR.LeituraEmissorNF("TipoCertificadoEmitente");
                            string FormaEmissao = XMLEMISSOR.LeituraEmissorNF("FormaEmissaoWS");
                            LogsEmissorNF.GravaLogIntegracao.Log("URL RECEBIDA: " + UrlRecebida, "IntegracaoEmissorNF");
                            LogsEmissorNF.GravaLogIntegracao.Log("TIPO COMANDO WEB RECEBIDO " + TipoComandoWEB, "IntegracaoEmissorNF");

                            // Each request has its own file: without data no earlier request's file is read.
                            name_arq = "";
                            // A file is written only when the data field is non-empty. A command
                            // such as StatusServico with no data leaves name_arq as "", so
                            // INI-reading branches receive an empty path.
                            if (ChaveComandoWEB != "")
                            {
                                Random rnd = new Random();
                                // Random.Next's upper bound is exclusive, so ids run from 100000
                                // to 999998. The file becomes, for example,
                                // "<tmp>\123456_cupom.ini". A new Random is created per request.
                                int idCupom = rnd.Next(100000, 999999);
                                name_arq = GetDiretorios.getTmp() + @"\" + idCupom + "_cupom.ini";
                                using (StreamWriter writer = new StreamWriter(name_arq))
                                {
                                    // The decoded data is the INI text that ConverteINIVendaNF and
                                    // the LerINI calls read later. For a sale it holds the
                                    // document's fields. For a cancellation it must hold a
                                    // Cancelamento section with chCanc, xJust and optionally
                                    // nProt.
                                    writer.WriteLine(Cryptografia.Base64Decode(ChaveComandoWEB));
                                    writer.Close();
                                    writer.Dispose();
                                }
                            }
                        
                            ModNF = "";
                            // Maps the model field to the strings passed on to send and event
                            // calls. Any value other than "NFCe" or "NFe" leaves ModNF as "", and
                            // that empty string is what gets passed.
                            switch (ModeloComandoWEB)
                            {
                                case "NFCe":
                                    ModNF = "65-NFCe";
                                    break;

                                case "NFe":
                                    ModNF = "55-NFe";
                                    break;
                            }

                            // Builds the first-stage ResultadoNF for every command. Local commands
                            // get fixed pipe strings. StatusServico, ConsultarNF and CancelarNF
                            // get generated request XML, and EnviarNF gets generated sale XML or a
                            // fixed marker. Every case assigns ResultadoNF, so no earlier
                            // request's value reaches the check at 217.
                            switch (TipoComandoWEB)
                            {
                                // Local commands answer with fixed "|OK:|0000000|...|RETORNO:OK||"
                                // strings. The if-chain below copies them to RetornoComando
                                // unchanged, except ValidadeCertificado, whose string is extended.
                                case "StatusEmissorNF":
                                    ResultadoNF = ("|OK:|0000000|EMISSORNF OK|RETORNO:OK||");
                                    break;

                                // Only sets the flag here. The exit itself waits until the reply
                                // bytes have been written, so the caller still receives the
                                // success text.
                                case "FecharEmissorNF":
                                    FechaEmissorNF = "SIM";
                                    ResultadoNF = ("|OK:|0000000|EMISSORNF FECHADO COM SUCESSO|RETORNO:OK||");
                                    break;

                                // Only sets the flag. Application.Restart runs after the response
                                // stream is closed, so the caller gets the success line before the
                                // process restarts.
                                case "AtualizarEmissorNF":
                                    RestartEmissorNF = "SIM";
                                    ResultadoNF = ("|OK:|0000000|EMISSORNF ATUALIZADO COM SUCESSO|RETORNO:OK||");
                                    break;

                                // This string ends with a single pipe, unlike the others.
                                // Appending the expiry date and "|" at 245 then gives
                                // "|OK:|0000000|CONSULTAR VALIDADE
                                // CERTIFICADO|RETORNO:OK|<date>|", so the date lands in field 5.
                                case "ValidadeCertificado":
                                    ResultadoNF = ("|OK:|0000000|CONSULTAR VALIDADE CERTIFICADO|RETORNO:OK|");
                                    break;

                                // Only the reply text is prepared here. The actual change of
                                // contingency state is made by GeraXML.EntradaContOFF or
                                // SaidaContOFF in the if-chain.
                                case "EntradaContingenciaOFF":
                                    ResultadoNF = ("|OK:|0000000|ENTRADA CONTINGENCIA OFF-LINE|RETORNO:OK||");
                                    break;

                                case "SaidaContingenciaOFF":
                                    ResultadoNF = ("|OK:|0000000|SAIDA CONTINGENCIA OFF-LINE|RETORNO:OK||");
                                    break;

                                // Generates the status request XML with no key and no model.
                                // GeraXMLNF's pipe result carries the written XML path in field 2,
                                // which the send step at 284 uses.
                                case "StatusServico":
                                    LogsEmissorNF.GravaLogIntegracao.Log("CONSULTA DE STATUS INICIADO", "IntegracaoEmissorNF");
                                    ResultadoNF = ComandosNF.GeraXMLNF(VersaoWS, SiglaUF, AmbienteWS, CNPJEmitente, "2", "", "StatusServico", "", "", "", "", "", "");
                                    LogsEmissorNF.GravaLogIntegracao.Log("COMANDO DE ENVIO CRIADO", "IntegracaoEmissorNF");
                                    break;

                                // Passes the data field exactly as received, still in its Base64
                                // form, as the key to query. The same text was also decoded into
                                // the temporary INI file, but this branch does not read that file.
                                case "ConsultarNF":
                                    LogsEmissorNF.GravaLogIntegracao.Log("CONSULTA DE NF INICIADO", "IntegracaoEmissorNF");
                                    ResultadoNF = ComandosNF.GeraXMLNF(VersaoWS, SiglaUF, AmbienteWS, CNPJEmitente, "2", ChaveComandoWEB, "ConsultaProtocolo", "", "", "", "", "", "");
                                    LogsEmissorNF.GravaLogIntegracao.Log("COMANDO DE ENVIO CRIADO", "IntegracaoEmissorNF");
                                    break;

                                // Both online forms read the cancellation key, protocol number and
                                // reason from the temporary INI. ChaveComandoWEB is overwritten
                                // with chCanc, so the pending-file check at 423 and 424 uses the
                                // INI key, not the raw data field.
                                case "CancelarNF":
                                    if (FormaEmissao == "Automatica" || FormaEmissao == "Normal ON-LINE")
                                    {
                                        LogsEmissorNF.GravaLogIntegracao.Log("CANCELAMENTO INICIADO", "IntegracaoEmissorNF");
                                        ChaveComandoWEB = LerINI.LerValor(name_arq, "Cancelamento", "chCanc");
                                        String nProt = LerINI.LerValor(name_arq, "Cancelamento", "nProt");
                                        string JustificativaNF = LerINI.LerValor(name_arq, "Cancelamento", "xJust");
                                        LogsEmissorNF.GravaLogIntegracao.Log("COMANDO DE ENVIO CRIADO", "IntegracaoEmissorNF");
                                        ResultadoNF = ComandosNF.GeraXMLNF(VersaoWS, SiglaUF, AmbienteWS, CNPJEmitente, "2", ChaveComandoWEB, "RecepcaoEvento", ModNF, "", "", "", JustificativaNF, nProt);
                                    }
                                    else
                                    {
                                        LogsEmissorNF.GravaLogIntegracao.Log("CANCELAMENTO EM CONTINGENCIA INICIADO", "IntegracaoEmissorNF");
                                        ChaveComandoWEB = LerINI.LerValor(name_arq, "Cancelamento", "chCanc");
                                        // In other emission forms the protocol number is optional.
                                        // When the Cancelamento section has no nProt entry, the
                                        // fixed ten-zero string is passed instead of an empty
                                        // read.
                                        String nProt = LerINI.ExisteValor(name_arq, "Cancelamento", "nProt") == true ? LerINI.LerValor(name_arq, "Cancelamento", "nProt") : "0000000000";
                                        string JustificativaNF = LerINI.LerValor(name_arq, "Cancelamento", "xJust");
                                        LogsEmissorNF.GravaLogIntegracao.Log("COMANDO DE ENVIO CRIADO", "IntegracaoEmissorNF");
                                        ResultadoNF = ComandosNF.GeraXMLNF(VersaoWS, SiglaUF, AmbienteWS, CNPJEmitente, "2", ChaveComandoWEB, "RecepcaoEvento", ModNF, "", "", "", JustificativaNF, nProt);
                                    }
                                    break;

                                // Both online forms generate the sale XML from the INI with "1" as
                                // the last argument. Any other form gets a fixed pipe string that
                                // only passes the check at 217. The contingency branch at 987 then
                                // rebuilds the XML itself with "2".
                                case "EnviarNF":
                                    if (FormaEmissao == "Automatica" || FormaEmissao == "Normal ON-LINE")
                                    {
                                        LogsEmissorNF.GravaLogIntegracao.Log("EMISSAO DE VENDA INICIADO", "IntegracaoEmissorNF");
                                        ResultadoNF = GeraXML.ConverteINIVendaNF(name_arq, CNPJEmitente, "2", "1");
                                        LogsEmissorNF.GravaLogIntegracao.Log("COMANDO DE ENVIO CRIADO", "IntegracaoEmissorNF");
                                    }
                                    else
                                    {
                                        LogsEmissorNF.GravaLogIntegracao.Log("EMISSAO DE VENDA EM CONTINGENCIA INICIADO", "IntegracaoEmissorNF");
                                        ResultadoNF = "|EnviarNF|NFCe||||";
                                        LogsEmissorNF.GravaLogIntegracao.Log("COMANDO DE ENVIO CRIADO", "IntegracaoEmissorNF");

                                    }

                                    break;

                                // An unknown command name logs the command and model pair. It
                                // answers with a string containing "|COMANDO INVALIDO|", which the
                                // if-chain recognises at 1079 and returns as is.
                                default:
                                    LogsEmissorNF.GravaLogIntegracao.Log("COMANDO INVALIDO", "IntegracaoEmissorNF");
                                    LogsEmissorNF.GravaLogIntegracao.Log(TipoComandoWEB + "-" + ModeloComandoWEB , "IntegracaoEmissorNF");
                                    ResultadoNF = ("|ERRO:|000000|COMANDO INVALIDO|RETORNO:OK||");
                                    break;
                            }

                            // A null, blank or pipe-less first-stage result means generation
                            // failed. It skips the whole if-chain and gets FALHA AO ENVIAR PARA
                            // SEFAZ. Only pipe results can be split below without index errors on
                            // fields 1 to 3.
                            if (!String.IsNullOrWhiteSpace(ResultadoNF) && ResultadoNF.Contains("|"))
                            {
                                // Status, close and update replies are returned as built. The side
                                // effects of close and update happen after the response is
                                // written.
                                if (TipoComandoWEB == "StatusEmissorNF")
                                {
                                    RetornoComando = ResultadoNF;
                                    LogsEmissorNF.GravaLogIntegracao.Log("EMISSORNF OK", "IntegracaoEmissorNF");
                                }
                                else if (TipoComandoWEB == "FecharEmissorNF")
                                {
                                    RetornoComando = ResultadoNF;
                                    LogsEmissorNF.GravaLogIntegracao.Log("EMISSORNF FECHADO COM SUCESSO", "IntegracaoEmissorNF");
                                }
                                else if (TipoComandoWEB == "AtualizarEmissorNF")
                                {
                                    RetornoComando = ResultadoNF;
                                    LogsEmissorNF.GravaLogIntegracao.Log("EMISSORNF ATUALIZADO COM SUCESSO", "IntegracaoEmissorNF");
                                }
                                else if (TipoComandoWEB == "ValidadeCertificado")
                                {
                                    // Certificate path and password are reloaded only for type
                                    // "A1". Other types reuse the static values from an earlier
                                    // request, or null, which File.Exists treats as missing.
                                    if (TipoCert == "A1")
                                    {
                                        caminhoCert = XMLEMISSOR.LeituraEmissorNF("CertA1Emitente");
                                        senhaCert = XMLEMISSOR.LeituraEmissorNF("SenhaA1Emitente");
                                    }
                                    if (File.Exists(caminhoCert))
                                    {
                                        // Opens the certificate file with its password.
                                        // GetExpirationDateString returns the expiry as text in
                                        // the current culture's format, and that text is appended
                                        // unchanged as the extra reply field.
                                        certificado = new X509Certificate2(caminhoCert, senhaCert);
                                        string validadeCert = certificado.GetExpirationDateString();
                                        RetornoComando = ResultadoNF + validadeCert + "|";
                                        LogsEmissorNF.GravaLogIntegracao.Log("CONSULTAR VALIDADE CERTIFICADO: " + validadeCert, "IntegracaoEmissorNF");
                                    }
                                    else
                                    {
                                        RetornoComando = "|ERRO:|000000|CERTIFICADO NAO LOCALIZADO|RETORNO:OK||";
                                        LogsEmissorNF.GravaLogIntegracao.Log("CERTIFICADO NAO LOCALIZADO!", "IntegracaoEmissorNF");
                                    }
                                }
                                else if (TipoComandoWEB == "EntradaContingenciaOFF")
                                {
                                    // Switches the stored emission state into offline contingency
                                    // before replying. A later EnviarNF reads FormaEmissao again
                                    // from configuration, so the switch affects only requests that
                                    // come after this one.
                                    GeraXML.EntradaContOFF();
                                    RetornoComando = ResultadoNF;
                                    LogsEmissorNF.GravaLogIntegracao.Log("ENTRADA CONTINGENCIA OFFLINE", "IntegracaoEmissorNF");
                                }
                                else if (TipoComandoWEB == "SaidaContingenciaOFF")
                                {
                                    GeraXML.SaidaContOFF();
                                    RetornoComando = ResultadoNF;
                                    LogsEmissorNF.GravaLogIntegracao.Log("SAIDA CONTINGENCIA OFFLINE", "IntegracaoEmissorNF");
                                }
                                else if (TipoComandoWEB == "StatusServico")
                                {
                                    // Splits the generated status request result. For example
                                    // "|OK:|C:\x\req.xml|<xml>|" gives status "OK:", path
                                    // "C:\x\req.xml" and content "<xml>". All three must be set,
                                    // and the status must be "OK:", before anything is sent.
                                    string[] XMLGeraSplit = ResultadoNF.Split('|');
                                    StatusNF = XMLGeraSplit[1];
                                    CaminhoXML = XMLGeraSplit[2];
                                    ConteudoXML = XMLGeraSplit[3];
                                    LogsEmissorNF.GravaLogIntegracao.Log("RETORNO COMANDO DE ENVIO: " + StatusNF, "IntegracaoEmissorNF");
                                    if (StatusNF == "OK:" && CaminhoXML != "" && ConteudoXML != "")
                                    {
                                        if (TipoCert == "A1")
                                        {
                                            caminhoCert = XMLEMISSOR.LeituraEmissorNF("CertA1Emitente");
                                            senhaCert = XMLEMISSOR.LeituraEmissorNF("SenhaA1Emitente");
                                        }
                                        if (File.Exists(caminhoCert))
                                        {
                                            LogsEmissorNF.GravaLogIntegracao.Log("INICIA COMUNICACAO COM O SEFAZ", "IntegracaoEmissorNF");
                                            certificado = new X509Certificate2(caminhoCert, senhaCert);
                                            // Sends the generated file with the loaded
                                            // certificate. The call returns a new pipe result
                                            // whose path and content refer to the SEFAZ response.
                                            // The await finishes before the loop reads another
                                            // request.
                                            ResultadoNF = await ComandosNF.EnviaXMLNF(CaminhoXML, SiglaUF, AmbienteWS, certificado, CNPJEmitente, "2", ModNF, "StatusServico");
                                            if (!String.IsNullOrWhiteSpace(ResultadoNF) && ResultadoNF.Contains("|"))
                                            {
                                                // Replaces the three shared fields with the send
                                                // result. A failed send keeps its own status and
                                                // message here, and those are echoed at 321.
                                                String[] RetornoEnviaSplit = ResultadoNF.Split('|');
                                                StatusNF = RetornoEnviaSplit[1];
                                                CaminhoXML = RetornoEnviaSplit[2];
                                                ConteudoXML = RetornoEnviaSplit[3];
                                                if (StatusNF == "OK:" && CaminhoXML != "" && ConteudoXML != "")
                                                {
                                                    LogsEmissorNF.GravaLogIntegracao.Log("RETORNO COMUNICACAO COM O SEFAZ: " + StatusNF, "IntegracaoEmissorNF");
                                                    // Extracts the message from the stored SOAP
                                                    // response. LerXML then turns it into a pipe string
                                                    // whose fields 1, 2 and 3 are the return code, cStat
                                                    // and xMotivo. For a status query that string is
                                                    // returned to the caller unchanged.
                                                    String RetornoSOAP = RetornoSefaz.ExtrairMSGXML(CaminhoXML, ConteudoXML, "2", "");
                                                    if (!String.IsNullOrWhiteSpace(RetornoSOAP))
                                                    {
                                                        String RetornoNF = RetornoSefaz.LerXML(RetornoSOAP, "2");
                                                        if (!String.IsNullOrWhiteSpace(RetornoNF) && RetornoNF.Contains("|"))
                                                        {
                                                            String[] RetornoNFSplit = RetornoNF.Split('|');
                                                            String CodRetornoNF = RetornoNFSplit[1];
                                                            String cStatRetornoNF = RetornoNFSplit[2];
                                                            String xMotivoRetornoNF = RetornoNFSplit[3];
                                                            RetornoComando = RetornoNF;
                                                            LogsEmissorNF.GravaLogIntegracao.Log(CodRetornoNF + cStatRetornoNF + "-" + xMotivoRetornoNF, "IntegracaoEmissorNF");
                                                        }
                                                        else
                                                        {
                                                            RetornoComando = "|ERRO:|000000|FALHA AO LER XML DE RETORNO DA SEFAZ|RETORNO:OK||";
                                                            LogsEmissorNF.GravaLogIntegracao.Log("FALHA AO LER XML DE RETORNO DA SEFAZ!", "IntegracaoEmissorNF");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        RetornoComando = "|ERRO:|000000|FALHA AO EXTRAIR MSG DO XML DE RETORNO DA SEFAZ|RETORNO:OK||";
                                                        LogsEmissorNF.GravaLogIntegracao.Log("FALHA AO EXTRAIR MSG DO XML DE RETORNO DA SEFAZ!", "IntegracaoEmissorNF");
                                                    }
                                                }
                                                else
                                                {
                                                    // Echoes a failing stage as
                                                    // "|STATUS|000000|MESSAGE|RETORNO:OK||". For example
                                                    // StatusNF "ERRO:" with ConteudoXML "X" gives
                                                    // "|ERRO:|000000|X|RETORNO:OK||". The same form is
                                                    // used at every later failure echo.
                                                    RetornoComando = "|" + StatusNF + "|000000|" + ConteudoXML + "|RETORNO:OK||";
                                                    LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                                }
                                            }
                                            else
                                            {
                                                // Reached when the send returned null, blank or text
                                                // without a pipe, so there are no fields to parse.
                                                // The reply is a fixed communication-failure line.
                                                RetornoComando = "|ERRO:|000000|FALHA DE COMUNICACAO COM A SEFAZ|RETORNO:OK||";
                                                LogsEmissorNF.GravaLogIntegracao.Log("FALHA DE COMUNICACAO COM A SEFAZ!", "IntegracaoEmissorNF");
                                            }
                                        }
                                        else
                                        {
                                            RetornoComando = "|ERRO:|000000|CERTIFICADO NAO LOCALIZADO|RETORNO:OK||";
                                            LogsEmissorNF.GravaLogIntegracao.Log("CERTIFICADO NAO LOCALIZADO!", "IntegracaoEmissorNF");
                                        }
                                    }
                                    else
                                    {
                                        RetornoComando = "|" + StatusNF + "|000000|" + ConteudoXML + "|RETORNO:OK||";
                                        LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                    }
                                }
                                else if (TipoComandoWEB == "ConsultarNF")
                                {
                                    // Follows the same steps as StatusServico: parse, load the
                                    // certificate, send, extract and read. The only difference is
                                    // the "ConsultaProtocolo" service name passed to EnviaXMLNF at
                                    // 361.
                                    string[] XMLGeraSplit = ResultadoNF.Split('|');
                                    StatusNF = XMLGeraSplit[1];
                                    CaminhoXML = XMLGeraSplit[2];
                                    ConteudoXML = XMLGeraSplit[3];
                                    LogsEmissorNF.GravaLogIntegracao.Log("RETORNO COMANDO DE ENVIO: " + StatusNF, "IntegracaoEmissorNF");
                                    if (StatusNF == "OK:" && CaminhoXML != "" && ConteudoXML != "")
                                    {
                                        if (TipoCert == "A1")
                                        {
                                            caminhoCert = XMLEMISSOR.LeituraEmissorNF("CertA1Emitente");
                                            senhaCert = XMLEMISSOR.LeituraEmissorNF("SenhaA1Emitente");
                                        }
                                        if (File.Exists(caminhoCert))
                                        {
                                            LogsEmissorNF.GravaLogIntegracao.Log("INICIA COMUNICACAO COM O SEFAZ", "IntegracaoEmissorNF");
                                            certificado = new X509Certificate2(caminhoCert, senhaCert);
                                            // Sends the consultation XML built at 168 under the
                                            // "ConsultaProtocolo" service. The model from the
                                            // request is passed as ModNF.
                                            ResultadoNF = await ComandosNF.EnviaXMLNF(CaminhoXML, SiglaUF, AmbienteWS, certificado, CNPJEmitente, "2", ModNF, "ConsultaProtocolo");
                                            if (!String.IsNullOrWhiteSpace(ResultadoNF) && ResultadoNF.Contains("|"))
                                            {
                                                String[] RetornoEnviaSplit = ResultadoNF.Split('|');
                                                StatusNF = RetornoEnviaSplit[1];
                                                CaminhoXML = RetornoEnviaSplit[2];
                                                ConteudoXML = RetornoEnviaSplit[3];
                                                if (StatusNF == "OK:" && CaminhoXML != "" && ConteudoXML != "")
                                                {
                                                    LogsEmissorNF.GravaLogIntegracao.Log("RETORNO COMUNICACAO COM O SEFAZ: " + StatusNF, "IntegracaoEmissorNF");
                                                    String RetornoSOAP = RetornoSefaz.ExtrairMSGXML(CaminhoXML, ConteudoXML, "2", "");
                                                    if (!String.IsNullOrWhiteSpace(RetornoSOAP))
                                                    {
                                                        String RetornoNF = RetornoSefaz.LerXML(RetornoSOAP, "2");
                                                        if (!String.IsNullOrWhiteSpace(RetornoNF) && RetornoNF.Contains("|"))
                                                        {
                                                            String[] RetornoNFSplit = RetornoNF.Split('|');
                                                            String CodRetornoNF = RetornoNFSplit[1];
                                                            String cStatRetornoNF = RetornoNFSplit[2];
                                                            String xMotivoRetornoNF = RetornoNFSplit[3];
                                                            RetornoComando = RetornoNF;
                                                            LogsEmissorNF.GravaLogIntegracao.Log(CodRetornoNF + cStatRetornoNF + "-" + xMotivoRetornoNF, "IntegracaoEmissorNF");
                                                        }
                                                        else
                                                        {
                                                            RetornoComando = "|ERRO:|000000|FALHA AO LER XML DE RETORNO DA SEFAZ|RETORNO:OK||";
                                                            LogsEmissorNF.GravaLogIntegracao.Log("FALHA AO LER XML DE RETORNO DA SEFAZ!", "IntegracaoEmissorNF");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        RetornoComando = "|ERRO:|000000|FALHA AO EXTRAIR MSG DO XML DE RETORNO DA SEFAZ|RETORNO:OK||";
                                                        LogsEmissorNF.GravaLogIntegracao.Log("FALHA AO EXTRAIR MSG DO XML DE RETORNO DA SEFAZ!", "IntegracaoEmissorNF");
                                                    }
                                                }
                                                else
                                                {
                                                    RetornoComando = "|" + StatusNF + "|000000|" + ConteudoXML + "|RETORNO:OK||";
                                                    LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                                }
                                            }
                                            else
                                            {
                                                RetornoComando = "|ERRO:|000000|FALHA DE COMUNICACAO COM A SEFAZ|RETORNO:OK||";
                                                LogsEmissorNF.GravaLogIntegracao.Log("FALHA DE COMUNICACAO COM A SEFAZ!", "IntegracaoEmissorNF");
                                            }
                                        }
                                        else
                                        {
                                            RetornoComando = "|ERRO:|000000|CERTIFICADO NAO LOCALIZADO|RETORNO:OK||";
                                            LogsEmissorNF.GravaLogIntegracao.Log("CERTIFICADO NAO LOCALIZADO!", "IntegracaoEmissorNF");
                                        }
                                    }
                                    else
                                    {
                                        RetornoComando = "|" + StatusNF + "|000000|" + ConteudoXML + "|RETORNO:OK||";
                                        LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                    }
                                }
                                else if (TipoComandoWEB == "CancelarNF")
                                {

                                    // Builds the emitter's NFCe contingency folder under History.
                                    // Dots, hyphens and slashes are removed from the CNPJ, so
                                    // "1.2/3-4" becomes "1234". The folder path always ends in
                                    // NFCe, whatever the request's model.
                                    String DirPen = GetDiretorios.getLocal() + "History\\" + CNPJEmitente.Replace(".", "").Replace("-", "").Replace("/", "") + "\\Contingencia\\NFCe\\";
                                    // ChaveComandoWEB holds the chCanc value read at 176 or 185.
                                    // The file tested is therefore "<chCanc>-ped-env-lot.xml" in
                                    // the contingency folder.
                                    String ArqPen = ChaveComandoWEB + "-ped-env-lot.xml";
                                    // When no such file exists, the cancellation event is signed
                                    // and sent to SEFAZ. When it does exist, the event XML is
                                    // copied into the contingency folder and a fixed 999999 reply
                                    // is given, outside SP.
                                    if (!File.Exists(DirPen+ArqPen))
                                    {
                                        string[] XMLGeraSplit = ResultadoNF.Split('|');
                                        StatusNF = XMLGeraSplit[1];
                                        CaminhoXML = XMLGeraSplit[2];
                                        ConteudoXML = XMLGeraSplit[3];
                                        LogsEmissorNF.GravaLogIntegracao.Log("RETORNO COMANDO DE ENVIO: " + StatusNF, "IntegracaoEmissorNF");
                                        if (StatusNF == "OK:" && CaminhoXML != "" && ConteudoXML != "")
                                        {
                                            if (TipoCert == "A1")
                                            {
                                                caminhoCert = XMLEMISSOR.LeituraEmissorNF("CertA1Emitente");
                                                senhaCert = XMLEMISSOR.LeituraEmissorNF("SenhaA1Emitente");
                                            }
                                            if (File.Exists(caminhoCert))
                                            {
                                                // Signs the "infEvento" element of the generated
                                                // event file before sending. AssinaturaXMLNF returns
                                                // a pipe result, and "" counts as a signing failure
                                                // at 442.
                                                String RetornoAss = ComandosNF.AssinaturaXMLNF(CaminhoXML, caminhoCert, senhaCert, "2", "infEvento");
                                                if (RetornoAss != "")
                                                {
                                                    String[] RetornoAssSplit = RetornoAss.Split('|');
                                                    StatusNF = RetornoAssSplit[1];
                                                    CaminhoXML = RetornoAssSplit[2];
                                                    ConteudoXML = RetornoAssSplit[3];
                                                    if (StatusNF == "OK:" && CaminhoXML != "" && ConteudoXML != "")
                                                    {
                                                        LogsEmissorNF.GravaLogIntegracao.Log("INICIA COMUNICACAO COM O SEFAZ", "IntegracaoEmissorNF");
                                                        certificado = new X509Certificate2(caminhoCert, senhaCert);
                                                        // Sends the signed event under the "RecepcaoEvento"
                                                        // service. The certificate is loaded just before
                                                        // this line from the same path and password used to
                                                        // sign.
                                                        ResultadoNF = await ComandosNF.EnviaXMLNF(CaminhoXML, SiglaUF, AmbienteWS, certificado, CNPJEmitente, "2", ModNF, "RecepcaoEvento");
                                                        if (!String.IsNullOrWhiteSpace(ResultadoNF) && ResultadoNF.Contains("|"))
                                                        {
                                                            String[] RetornoEnviaSplit = ResultadoNF.Split('|');
                                                            StatusNF = RetornoEnviaSplit[1];
                                                            CaminhoXML = RetornoEnviaSplit[2];
                                                            ConteudoXML = RetornoEnviaSplit[3];
                                                            if (StatusNF == "OK:" && CaminhoXML != "" && ConteudoXML != "")
                                                            {
                                                                LogsEmissorNF.GravaLogIntegracao.Log("RETORNO COMUNICACAO COM O SEFAZ: " + StatusNF, "IntegracaoEmissorNF");
                                                                String RetornoSOAP = RetornoSefaz.ExtrairMSGXML(CaminhoXML, ConteudoXML, "2", "");
                                                                if (!String.IsNullOrWhiteSpace(RetornoSOAP))
                                                                {
                                                                    String RetornoNF = RetornoSefaz.LerXML(RetornoSOAP, "2");
                                                                    if (!String.IsNullOrWhiteSpace(RetornoNF) && RetornoNF.Contains("|"))
                                                                    {
                                                                        String[] RetornoNFSplit = RetornoNF.Split('|');
                                                                        String CodRetornoNF = RetornoNFSplit[1];
                                                                        String cStatRetornoNF = RetornoNFSplit[2];
                                                                        String xMotivoRetornoNF = RetornoNFSplit[3];
                                                                        // Derives the key from the response file name by
                                                                        // keeping digits only. For example "abc123-evt.xml"
                                                                        // becomes "abc123-evt" and then "123". That key is
                                                                        // what GravaRetornoCancelamentoXMLNFCe uses to find
                                                                        // the files.
                                                                        String chave = Path.GetFileNameWithoutExtension(CaminhoXML);
                                                                        chave = String.Join("", chave.ToCharArray().Where(Char.IsDigit));
                                                                        // Only cStat "135" loads the stored cancellation XML
                                                                        // into the reply. Any other status clears
                                                                        // ConteudoXML, so an empty string is encoded as the
                                                                        // final field.
                                                                        if (cStatRetornoNF == "135")
                                                                        {
                                                                            String nomeXML = GeraXML.GravaRetornoCancelamentoXMLNFCe(chave, CNPJEmitente);
                                                                            XDocument Xdoc = XDocument.Load(nomeXML);
                                                                            ConteudoXML = Xdoc.ToString();
                                                                        }
                                                                        else
                                                                        {
                                                                            ConteudoXML = "";
                                                                        }
                                                                        // Appends the Base64 XML and a closing pipe to
                                                                        // LerXML's pipe string. The caller receives SEFAZ's
                                                                        // code, cStat and reason plus the XML in one line.
                                                                        RetornoComando = RetornoNF + Cryptografia.Base64Encode(ConteudoXML) + "|";
                                                                        LogsEmissorNF.GravaLogIntegracao.Log(CodRetornoNF + cStatRetornoNF + "-" + xMotivoRetornoNF, "IntegracaoEmissorNF");
                                                                    }
                                                                    else
                                                                    {
                                                                        RetornoComando = "|ERRO:|000000|FALHA AO LER XML DE RETORNO DA SEFAZ|RETORNO:OK||";
                                                                        LogsEmissorNF.GravaLogIntegracao.Log("FALHA AO LER XML DE RETORNO DA SEFAZ!", "IntegracaoEmissorNF");
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    RetornoComando = "|ERRO:|000000|FALHA AO EXTRAIR MSG DO XML DE RETORNO DA SEFAZ|RETORNO:OK||";
                                                                    LogsEmissorNF.GravaLogIntegracao.Log("FALHA AO EXTRAIR MSG DO XML DE RETORNO DA SEFAZ!", "IntegracaoEmissorNF");
                                                                }
                                                            }
                                                            else
                                                            {
                                                                RetornoComando = "|" + StatusNF + "|000000|" + ConteudoXML + "|RETORNO:OK||";
                                                                LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                                            }
                                                        }
                                                        else
                                                        {
                                                            RetornoComando = "|ERRO:|000000|FALHA DE COMUNICACAO COM A SEFAZ|RETORNO:OK||";
                                                            LogsEmissorNF.GravaLogIntegracao.Log("FALHA DE COMUNICACAO COM A SEFAZ!", "IntegracaoEmissorNF");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        RetornoComando = "|" + StatusNF + "|000000|" + ConteudoXML + "|RETORNO:OK||";
                                                        LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                                    }
                                                }
                                                else
                                                {
                                                    RetornoComando = "|" + StatusNF + "|000000|" + ConteudoXML + "|RETORNO:OK||";
                                                    LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                                }
                                            }
                                            else
                                            {
                                                RetornoComando = "|ERRO:|000000|CERTIFICADO NAO LOCALIZADO|RETORNO:OK||";
                                                LogsEmissorNF.GravaLogIntegracao.Log("CERTIFICADO NAO LOCALIZADO!", "IntegracaoEmissorNF");
                                            }
                                        }
                                        else
                                        {
                                            RetornoComando = "|" + StatusNF + "|000000|" + ConteudoXML + "|RETORNO:OK||";
                                            LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                        }
                                    }
                                    else
                                    {
                                        // Outside SP a pending-file cancellation is queued
                                        // locally. In SP the reply is the generic SEM RETORNO PARA
                                        // O COMANDO error, and nothing is written.
                                        if (SiglaUF != "SP")
                                        {
                                            LogsEmissorNF.GravaLogIntegracao.Log("INICIANDO CANC EM CONTINGENCIA", "IntegracaoEmissorNF");
                                            string[] XMLGeraSplit = ResultadoNF.Split('|');
                                            StatusNF = XMLGeraSplit[1];
                                            CaminhoXML = XMLGeraSplit[2];
                                            ConteudoXML = XMLGeraSplit[3];
                                            // Copies the event XML into the contingency folder
                                            // under its original file name. XDocument.Load
                                            // followed by Save writes a re-serialised copy and
                                            // leaves the generated file where it was.
                                            String nome_arq_pen = Path.GetFileName(CaminhoXML);
                                            String nomeXML = DirPen + nome_arq_pen;
                                            XDocument Xdoc = XDocument.Load(CaminhoXML);
                                            Xdoc.Save(nomeXML);
                                            String CodRetornoNF = "OK:";
                                            String cStatRetornoNF = "999999";
                                            String xMotivoRetornoNF = "CANC EMITIDO EM CONTINGENCIA";
                                            // The fixed 999999 status marks a locally queued
                                            // cancellation, not one answered by SEFAZ. No XML is
                                            // attached, so the field after RETORNO:OK is empty.
                                            RetornoComando = "|OK:|999999|CANC EMITIDO EM CONTINGENCIA|RETORNO:OK||";
                                            LogsEmissorNF.GravaLogIntegracao.Log(CodRetornoNF + cStatRetornoNF + "-" + xMotivoRetornoNF, "IntegracaoEmissorNF");
                                        }
                                        else
                                        {
                                            // Gives the same generic error as the final fallback
                                            // of the if-chain, so SP callers cannot tell this
                                            // apart from an unhandled command.
                                            StatusNF = "ERRO:";
                                            ConteudoXML = "SEM RETORNO PARA O COMANDO";
                                            RetornoComando = "|" + StatusNF + "|000000|" + ConteudoXML + "|RETORNO:OK||";
                                            LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                        }
                                    }
                                }
                                else if (TipoComandoWEB == "EnviarNF" && FormaEmissao == "Automatica")
                                {
                                
                                    //VERIFICA ENVIO OFF-LINE
                                    String ArqLOGNET = GetDiretorios.getTmp() + @"\checknet.txt";
                                    String RetornoNET;

                                    // A missing check file counts as online ("OK:"). Only an
                                    // existing file whose trimmed text is not exactly "OK:" sends
                                    // the sale straight into contingency.
                                    if (File.Exists(ArqLOGNET))
                                    {
                                        RetornoNET = File.ReadAllText(ArqLOGNET);
                                    }
                                    else
                                    {
                                        RetornoNET = "OK:";
                                    }
                                    // Trim makes "OK:\r\n" count as online. Any other text,
                                    // including an empty file, goes to the offline path, which
                                    // regenerates the XML with "2" instead of using the "1" result
                                    // from 197.
                                    if (RetornoNET.Trim() != "OK:")
                                    {
                                        // Regenerates the sale from the same INI file with "2" as
                                        // the last argument. The result replaces ResultadoNF, so
                                        // the online XML built at 197 is not used on this path.
                                        ResultadoNF = GeraXML.ConverteINIVendaNF(name_arq, CNPJEmitente, "2", "2");
                                        string[] XMLGeraOFFSplit = ResultadoNF.Split('|');
                                        StatusNF = XMLGeraOFFSplit[1];
                                        CaminhoXML = XMLGeraOFFSplit[2];
                                        ConteudoXML = XMLGeraOFFSplit[3];
                                        LogsEmissorNF.GravaLogIntegracao.Log("RETORNO COMANDO DE ENVIO: " + StatusNF, "IntegracaoEmissorNF");
                                        if (StatusNF == "OK:" && CaminhoXML != "" && ConteudoXML != "")
                                        {
                                            if (TipoCert == "A1")
                                            {
                                                caminhoCert = XMLEMISSOR.LeituraEmissorNF("CertA1Emitente");
                                                senhaCert = XMLEMISSOR.LeituraEmissorNF("SenhaA1Emitente");
                                            }
                                            if (File.Exists(caminhoCert))
                                            {
                                                LogsEmissorNF.GravaLogIntegracao.Log("ASSINATURA XML SEFAZ", "IntegracaoEmissorNF");
                                                certificado = new X509Certificate2(caminhoCert, senhaCert);
                                                // Signs the "infNFe" element. The certificate object
                                                // loaded on the previous line is not used for
                                                // signing here, because AssinaturaXMLNF gets the
                                                // path and password directly.
                                                String RetornoAssOFF = ComandosNF.AssinaturaXMLNF(CaminhoXML, caminhoCert, senhaCert, "2", "infNFe");
                                                if (RetornoAssOFF != "")
                                                {
                                                    String[] RetornoAssOFFSplit = RetornoAssOFF.Split('|');
                                                    StatusNF = RetornoAssOFFSplit[1];
                                                    CaminhoXML = RetornoAssOFFSplit[2];
                                                    ConteudoXML = RetornoAssOFFSplit[3];
                                                    if (StatusNF == "OK:" && CaminhoXML != "" && ConteudoXML != "")
                                                    {
                                                        // Reads the digest from the signed contingency XML
                                                        // and hands it with the file path to
                                                        // GravaDigestNFCeCont. A blank digest stops the flow
                                                        // with FALHA AO EXTRAIR DIGESTVALUE DA CONTINGENCIA
                                                        // before any reply XML is stored.
                                                        String RetornoDIGEST = RetornoSefaz.ExtrairDIGESTXML(CaminhoXML, "2");
                                                        if (!String.IsNullOrWhiteSpace(RetornoDIGEST))
                                                        {
                                                            GeraXML.GravaDigestNFCeCont(CaminhoXML, RetornoDIGEST, "2");
                                                            LogsEmissorNF.GravaLogIntegracao.Log("INICIANDO COMUNICACAO CONTINGENCIA", "IntegracaoEmissorNF");
                                                            if (!String.IsNullOrWhiteSpace(RetornoAssOFF) && RetornoAssOFF.Contains("|"))
                                                            {
                                                                // No SEFAZ call follows. The reply is built locally
                                                                // with the fixed 999999 status, and the stored
                                                                // contingency XML is attached.
                                                                if (StatusNF == "OK:" && CaminhoXML != "")
                                                                {
                                                                    String CodRetornoNF = "OK:";
                                                                    String cStatRetornoNF = "999999";
                                                                    String xMotivoRetornoNF = "EMITIDA EM CONTINGENCIA";
                                                                    String chave = Path.GetFileNameWithoutExtension(CaminhoXML);
                                                                    chave = String.Join("", chave.ToCharArray().Where(Char.IsDigit));
                                                                    // The fixed status ends "|RETORNO:OK|". Appending
                                                                    // Base64 and "|" gives "|OK:|999999|EMITIDA EM
                                                                    // CONTINGENCIA|RETORNO:OK|<base64>|", so the XML is
                                                                    // field 5, as in the SEFAZ replies.
                                                                    String RetornoNF = "|OK:|" + cStatRetornoNF + "|" + xMotivoRetornoNF + "|RETORNO:OK|";
                                                                    // Stores the contingency result for the digits-only
                                                                    // key and returns the stored file's path. Its text,
                                                                    // reformatted by XDocument, is what gets encoded
                                                                    // into the reply.
                                                                    String nomeXML = GeraXML.GravaRetornoVendasXMLNFCeCont(chave, CNPJEmitente);
                                                                    XDocument Xdoc = XDocument.Load(nomeXML);
                                                                    ConteudoXML = Xdoc.ToString();
                                                                    RetornoComando = RetornoNF + Cryptografia.Base64Encode(ConteudoXML) + "|";
                                                                    LogsEmissorNF.GravaLogIntegracao.Log(CodRetornoNF + cStatRetornoNF + "-" + xMotivoRetornoNF, "IntegracaoEmissorNF");
                                                                }
                                                                else
                                                                {
                                                                    RetornoComando = "|ERRO:|000000|FALHA AO GERAR CONTINGENCIA|RETORNO:OK||";
                                                                    LogsEmissorNF.GravaLogIntegracao.Log("FALHA AO GERAR CONTINGENCIA!", "IntegracaoEmissorNF");
                                                                }
                                                            }
                                                            else
                                                            {
                                                                RetornoComando = "|ERRO:|000000|FALHA AO GERAR CONTINGENCIA|RETORNO:OK||";
                                                                LogsEmissorNF.GravaLogIntegracao.Log("FALHA AO GERAR CONTINGENCIA!", "IntegracaoEmissorNF");
                                                            }
                                                        }
                                                        else
                                                        {
                                                            RetornoComando = "|ERRO:|000000|FALHA AO EXTRAIR DIGESTVALUE DA CONTINGENCIA|RETORNO:OK||";
                                                            LogsEmissorNF.GravaLogIntegracao.Log("FALHA AO EXTRAIR DIGESTVALUE DA CONTINGENCIA!", "IntegracaoEmissorNF");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        RetornoComando = "|" + StatusNF + "|000000|" + ConteudoXML + "|RETORNO:OK||";
                                                        LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                                    }
                                                }
                                                else
                                                {
                                                    // The reply text is fixed, while the log line
                                                    // records the status and content fields as they
                                                    // stood before signing.
                                                    RetornoComando = "|ERRO:|000000|ERRO AO ASSINAR XML|RETORNO:OK||";
                                                    LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                                }
                                            }
                                            else
                                            {
                                                RetornoComando = "|ERRO:|000000|CERTIFICADO NAO LOCALIZADO|RETORNO:OK||";
                                                LogsEmissorNF.GravaLogIntegracao.Log("CERTIFICADO NAO LOCALIZADO!", "IntegracaoEmissorNF");
                                            }
                                        }
                                        else
                                        {
                                            RetornoComando = "|" + StatusNF + "|000000|" + ConteudoXML + "|RETORNO:OK||";
                                            LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                        }
                                    }
                                    else
                                    {
                                        // The online path parses the "1" result generated at 197.
                                        // If the send later fails with one of the listed SEFAZ
                                        // errors, the sale is rebuilt from the INI in contingency.
                                        string[] XMLGeraSplit = ResultadoNF.Split('|');
                                        StatusNF = XMLGeraSplit[1];
                                        CaminhoXML = XMLGeraSplit[2];
                                        ConteudoXML = XMLGeraSplit[3];
                                        LogsEmissorNF.GravaLogIntegracao.Log("RETORNO COMANDO DE ENVIO: " + StatusNF, "IntegracaoEmissorNF");
                                        if (StatusNF == "OK:" && CaminhoXML != "" && ConteudoXML != "")
                                        {
                                            if (TipoCert == "A1")
                                            {
                                                caminhoCert = XMLEMISSOR.LeituraEmissorNF("CertA1Emitente");
                                                senhaCert = XMLEMISSOR.LeituraEmissorNF("SenhaA1Emitente");
                                            }
                                            if (File.Exists(caminhoCert))
                                            {
                                                LogsEmissorNF.GravaLogIntegracao.Log("ASSINATURA XML SEFAZ", "IntegracaoEmissorNF");
                                                // This certificate object is reused by the send
                                                // below without reloading. Signing takes the path
                                                // and password separately.
                                                certificado = new X509Certificate2(caminhoCert, senhaCert);
                                                String RetornoAss = ComandosNF.AssinaturaXMLNF(CaminhoXML, caminhoCert, senhaCert, "2", "infNFe");
                                                if (RetornoAss != "")
                                                {
                                                    String[] RetornoAssSplit = RetornoAss.Split('|');
                                                    StatusNF = RetornoAssSplit[1];
                                                    CaminhoXML = RetornoAssSplit[2];
                                                    ConteudoXML = RetornoAssSplit[3];
                                                    String chaveNFGerada = Path.GetFileNameWithoutExtension(CaminhoXML);
                                                    chaveNFGerada = String.Join("", chaveNFGerada.ToCharArray().Where(Char.IsDigit));
                                                    if (StatusNF == "OK:" && CaminhoXML != "" && ConteudoXML != "")
                                                    {
                                                        LogsEmissorNF.GravaLogIntegracao.Log("INICIA COMUNICACAO COM O SEFAZ", "IntegracaoEmissorNF");

                                                        //INICIA O ENVIO DA NFCE
                                                        ResultadoNF = await ComandosNF.EnviaXMLNF(CaminhoXML, SiglaUF, AmbienteWS, certificado, CNPJEmitente, "2", ModNF, "Autorizacao");
                                                        // A null, blank or pipe-less send result gives the
                                                        // fixed communication-failure reply. It does not
                                                        // start contingency; only an "ERRO:" pipe result
                                                        // with the matching message does.
                                                        if (!String.IsNullOrWhiteSpace(ResultadoNF) && ResultadoNF.Contains("|"))
                                                        {
                                                            String[] RetornoEnviaSplit = ResultadoNF.Split('|');
                                                            StatusNF = RetornoEnviaSplit[1];
                                                            CaminhoXML = RetornoEnviaSplit[2];
                                                            ConteudoXML = RetornoEnviaSplit[3];
                                                            // A pipe result with a non-"OK:" status or empty
                                                            // fields goes to the contingency test at 748. If
                                                            // that does not match, it reaches the plain echo at
                                                            // 841.
                                                            if (StatusNF == "OK:" && CaminhoXML != "" && ConteudoXML != "")
                                                            {
                                                                LogsEmissorNF.GravaLogIntegracao.Log("RETORNO COMUNICACAO COM O SEFAZ: " + StatusNF, "IntegracaoEmissorNF");
                                                                String RetornoSOAP = RetornoSefaz.ExtrairMSGXML(CaminhoXML, ConteudoXML, "2", "");
                                                                if (!String.IsNullOrWhiteSpace(RetornoSOAP))
                                                                {
                                                                    String RetornoNF = RetornoSefaz.LerXML(RetornoSOAP, "2");
                                                                    if (!String.IsNullOrWhiteSpace(RetornoNF) && RetornoNF.Contains("|"))
                                                                    {
                                                                        String[] RetornoNFSplit = RetornoNF.Split('|');
                                                                        String CodRetornoNF = RetornoNFSplit[1];
                                                                        String cStatRetornoNF = RetornoNFSplit[2];
                                                                        String xMotivoRetornoNF = RetornoNFSplit[3];
                                                                        String chave = Path.GetFileNameWithoutExtension(CaminhoXML);
                                                                        chave = String.Join("", chave.ToCharArray().Where(Char.IsDigit));
                                                                        // cStat "100" and "150" load the stored sale XML
                                                                        // through GravaRetornoVendasXMLNFCe. Any other cStat
                                                                        // returns SEFAZ's code and reason with an empty
                                                                        // final field.
                                                                        if (cStatRetornoNF == "100" || cStatRetornoNF == "150")
                                                                        {
                                                                            String nomeXML = GeraXML.GravaRetornoVendasXMLNFCe(chave, CNPJEmitente);
                                                                            XDocument Xdoc = XDocument.Load(nomeXML);
                                                                            ConteudoXML = Xdoc.ToString();
                                                                        }
                                                                        else
                                                                        {
                                                                            ConteudoXML = "";
                                                                        }
                                                                        // Combines SEFAZ's own pipe string with the Base64
                                                                        // sale XML. Callers read cStat from field 2 and the
                                                                        // XML from the last field.
                                                                        RetornoComando = RetornoNF + Cryptografia.Base64Encode(ConteudoXML) + "|";
                                                                        LogsEmissorNF.GravaLogIntegracao.Log(CodRetornoNF + cStatRetornoNF + "-" + xMotivoRetornoNF, "IntegracaoEmissorNF");
                                                                    }
                                                                    else
                                                                    {
                                                                        RetornoComando = "|ERRO:|000000|FALHA AO LER XML DE RETORNO DA SEFAZ|RETORNO:OK||";
                                                                        LogsEmissorNF.GravaLogIntegracao.Log("FALHA AO LER XML DE RETORNO DA SEFAZ!", "IntegracaoEmissorNF");
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    RetornoComando = "|ERRO:|000000|FALHA AO EXTRAIR MSG DO XML DE RETORNO DA SEFAZ|RETORNO:OK||";
                                                                    LogsEmissorNF.GravaLogIntegracao.Log("FALHA AO EXTRAIR MSG DO XML DE RETORNO DA SEFAZ!", "IntegracaoEmissorNF");
                                                                }
                                                            }
                                                            else if (StatusNF == "ERRO:" && (ConteudoXML.Contains("tempo limite") || ConteudoXML.Contains("erro interno") || ConteudoXML.Contains("ser resolvido")) && (SiglaUF != "SP"))
                                                            {
                                                                // Runs only when the send status is "ERRO:", its
                                                                // message contains "tempo limite", "erro interno" or
                                                                // "ser resolvido", and the state is not SP. For
                                                                // example "ERRO:" with a "tempo limite" message in a
                                                                // non-SP state regenerates the sale with "2" and
                                                                // ends in the 999999 contingency reply.
                                                                ResultadoNF = GeraXML.ConverteINIVendaNF(name_arq, CNPJEmitente, "2", "2");
                                                                string[] XMLGeraOFFSplit = ResultadoNF.Split('|');
                                                                StatusNF = XMLGeraOFFSplit[1];
                                                                CaminhoXML = XMLGeraOFFSplit[2];
                                                                ConteudoXML = XMLGeraOFFSplit[3];
                                                                LogsEmissorNF.GravaLogIntegracao.Log("RETORNO COMANDO DE ENVIO: " + StatusNF, "IntegracaoEmissorNF");
                                                                if (StatusNF == "OK:" && CaminhoXML != "" && ConteudoXML != "")
                                                                {
                                                                    if (TipoCert == "A1")
                                                                    {
                                                                        caminhoCert = XMLEMISSOR.LeituraEmissorNF("CertA1Emitente");
                                                                        senhaCert = XMLEMISSOR.LeituraEmissorNF("SenhaA1Emitente");
                                                                    }
                                                                    if (File.Exists(caminhoCert))
                                                                    {
                                                                        LogsEmissorNF.GravaLogIntegracao.Log("ASSINATURA XML SEFAZ", "IntegracaoEmissorNF");
                                                                        // Reloads the certificate for the regenerated
                                                                        // contingency file. caminhoCert and senhaCert were
                                                                        // just refreshed for "A1", or kept from an earlier
                                                                        // request otherwise.
                                                                        certificado = new X509Certificate2(caminhoCert, senhaCert);
                                                                        String RetornoAssOFF = ComandosNF.AssinaturaXMLNF(CaminhoXML, caminhoCert, senhaCert, "2", "infNFe");
                                                                        if (RetornoAssOFF != "")
                                                                        {
                                                                            String[] RetornoAssOFFSplit = RetornoAssOFF.Split('|');
                                                                            StatusNF = RetornoAssOFFSplit[1];
                                                                            CaminhoXML = RetornoAssOFFSplit[2];
                                                                            ConteudoXML = RetornoAssOFFSplit[3];
                                                                            if (StatusNF == "OK:" && CaminhoXML != "" && ConteudoXML != "")
                                                                            {
                                                                                String RetornoDIGEST = RetornoSefaz.ExtrairDIGESTXML(CaminhoXML, "2");
                                                                                if (!String.IsNullOrWhiteSpace(RetornoDIGEST))
                                                                                {
                                                                                    // After this point nothing is sent. The contingency
                                                                                    // file with its digest stays on disk, and the caller
                                                                                    // gets the 999999 reply with the stored XML.
                                                                                    GeraXML.GravaDigestNFCeCont(CaminhoXML, RetornoDIGEST, "2");
                                                                                    LogsEmissorNF.GravaLogIntegracao.Log("INICIANDO COMUNICACAO CONTINGENCIA", "IntegracaoEmissorNF");
                                                                                    if (!String.IsNullOrWhiteSpace(RetornoAssOFF) && RetornoAssOFF.Contains("|"))
                                                                                    {
                                                                                        if (StatusNF == "OK:" && CaminhoXML != "")
                                                                                        {
                                                                                            String CodRetornoNF = "OK:";
                                                                                            String cStatRetornoNF = "999999";
                                                                                            String xMotivoRetornoNF = "EMITIDA EM CONTINGENCIA";
                                                                                            String chave = Path.GetFileNameWithoutExtension(CaminhoXML);
                                                                                            chave = String.Join("", chave.ToCharArray().Where(Char.IsDigit));
                                                                                            String RetornoNF = "|OK:|" + cStatRetornoNF + "|" + xMotivoRetornoNF + "|RETORNO:OK|";
                                                                                            String nomeXML = GeraXML.GravaRetornoVendasXMLNFCeCont(chave, CNPJEmitente);
                                                                                            XDocument Xdoc = XDocument.Load(nomeXML);
                                                                                            ConteudoXML = Xdoc.ToString();
                                                                                            RetornoComando = RetornoNF + Cryptografia.Base64Encode(ConteudoXML) + "|";
                                                                                            LogsEmissorNF.GravaLogIntegracao.Log(CodRetornoNF + cStatRetornoNF + "-" + xMotivoRetornoNF, "IntegracaoEmissorNF");
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            RetornoComando = "|ERRO:|000000|FALHA AO GERAR CONTINGENCIA|RETORNO:OK||";
                                                                                            LogsEmissorNF.GravaLogIntegracao.Log("FALHA AO GERAR CONTINGENCIA!", "IntegracaoEmissorNF");
                                                                                        }
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        RetornoComando = "|ERRO:|000000|FALHA AO GERAR CONTINGENCIA|RETORNO:OK||";
                                                                                        LogsEmissorNF.GravaLogIntegracao.Log("FALHA AO GERAR CONTINGENCIA!", "IntegracaoEmissorNF");
                                                                                    }
                                                                                }
                                                                                else
                                                                                {
                                                                                    RetornoComando = "|ERRO:|000000|FALHA AO EXTRAIR DIGESTVALUE DA CONTINGENCIA|RETORNO:OK||";
                                                                                    LogsEmissorNF.GravaLogIntegracao.Log("FALHA AO EXTRAIR DIGESTVALUE DA CONTINGENCIA!", "IntegracaoEmissorNF");
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                RetornoComando = "|" + StatusNF + "|000000|" + ConteudoXML + "|RETORNO:OK||";
                                                                                LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            RetornoComando = "|ERRO:|000000|ERRO AO ASSINAR XML|RETORNO:OK||";
                                                                            LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        RetornoComando = "|ERRO:|000000|CERTIFICADO NAO LOCALIZADO|RETORNO:OK||";
                                                                        LogsEmissorNF.GravaLogIntegracao.Log("CERTIFICADO NAO LOCALIZADO!", "IntegracaoEmissorNF");
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    RetornoComando = "|" + StatusNF + "|000000|" + ConteudoXML + "|RETORNO:OK||";
                                                                    LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // Any other send failure, including a matching
                                                                // message in SP, is echoed as status and message
                                                                // with no retry or contingency.
                                                                RetornoComando = "|" + StatusNF + "|000000|" + ConteudoXML + "|RETORNO:OK||";
                                                                LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Reached when the Autorizacao send returned null,
                                                            // blank or pipe-less text. Contingency is not
                                                            // attempted, because the message test at 748 needs
                                                            // parsed fields.
                                                            RetornoComando = "|ERRO:|000000|FALHA DE COMUNICACAO COM A SEFAZ|RETORNO:OK||";
                                                            LogsEmissorNF.GravaLogIntegracao.Log("FALHA DE COMUNICACAO COM A SEFAZ!", "IntegracaoEmissorNF");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        RetornoComando = "|" + StatusNF + "|000000|" + ConteudoXML + "|RETORNO:OK||";
                                                        LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                                    }
                                                }
                                                else
                                                {
                                                    RetornoComando = "|ERRO:|000000|ERRO AO ASSINAR XML|RETORNO:OK||";
                                                    LogsEmissorNF.GravaLogIntegracao.Log("ERRO AO ASSINAR XML!", "IntegracaoEmissorNF");
                                                }
                                            }
                                            else
                                            {
                                                RetornoComando = "|ERRO:|000000|CERTIFICADO NAO LOCALIZADO|RETORNO:OK||";
                                                LogsEmissorNF.GravaLogIntegracao.Log("CERTIFICADO NAO LOCALIZADO!", "IntegracaoEmissorNF");
                                            }
                                        }
                                        else
                                        {
                                            RetornoComando = "|" + StatusNF + "|000000|" + ConteudoXML + "|RETORNO:OK||";
                                            LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                        }
                                    }
                                }
                                else if (TipoComandoWEB == "EnviarNF" && FormaEmissao == "Normal ON-LINE")
                                {
                                    // Normal ON-LINE skips the check file and has no contingency
                                    // fallback. Every send failure is returned to the caller as
                                    // is.
                                    string[] XMLGeraSplit = ResultadoNF.Split('|');
                                    StatusNF = XMLGeraSplit[1];
                                    CaminhoXML = XMLGeraSplit[2];
                                    ConteudoXML = XMLGeraSplit[3];
                                    LogsEmissorNF.GravaLogIntegracao.Log("RETORNO COMANDO DE ENVIO: " + StatusNF, "IntegracaoEmissorNF");
                                    if (StatusNF == "OK:" && CaminhoXML != "" && ConteudoXML != "")
                                    {
                                        if (TipoCert == "A1")
                                        {
                                            caminhoCert = XMLEMISSOR.LeituraEmissorNF("CertA1Emitente");
                                            senhaCert = XMLEMISSOR.LeituraEmissorNF("SenhaA1Emitente");
                                        }
                                        if (File.Exists(caminhoCert))
                                        {
                                            LogsEmissorNF.GravaLogIntegracao.Log("ASSINATURA XML SEFAZ", "IntegracaoEmissorNF");
                                            certificado = new X509Certificate2(caminhoCert, senhaCert);
                                            // Signs "infNFe" of the "1" XML from 197. A "" result
                                            // is treated as a signing failure with the fixed ERRO
                                            // AO ASSINAR XML reply.
                                            String RetornoAss = ComandosNF.AssinaturaXMLNF(CaminhoXML, caminhoCert, senhaCert, "2", "infNFe");
                                            if (RetornoAss != "")
                                            {
                                                String[] RetornoAssSplit = RetornoAss.Split('|');
                                                StatusNF = RetornoAssSplit[1];
                                                CaminhoXML = RetornoAssSplit[2];
                                                ConteudoXML = RetornoAssSplit[3];
                                                if (StatusNF == "OK:" && CaminhoXML != "" && ConteudoXML != "")
                                                {
                                                    LogsEmissorNF.GravaLogIntegracao.Log("INICIA COMUNICACAO COM O SEFAZ", "IntegracaoEmissorNF");
                                                    // Sends to the "Autorizacao" service with the
                                                    // certificate loaded at 893. The pipe result
                                                    // replaces the three shared fields before they are
                                                    // checked.
                                                    ResultadoNF = await ComandosNF.EnviaXMLNF(CaminhoXML, SiglaUF, AmbienteWS, certificado, CNPJEmitente, "2", ModNF, "Autorizacao");
                                                    if (!String.IsNullOrWhiteSpace(ResultadoNF) && ResultadoNF.Contains("|"))
                                                    {
                                                        String[] RetornoEnviaSplit = ResultadoNF.Split('|');
                                                        StatusNF = RetornoEnviaSplit[1];
                                                        CaminhoXML = RetornoEnviaSplit[2];
                                                        ConteudoXML = RetornoEnviaSplit[3];
                                                        if (StatusNF == "OK:" && CaminhoXML != "" && ConteudoXML != "")
                                                        {
                                                            LogsEmissorNF.GravaLogIntegracao.Log("RETORNO COMUNICACAO COM O SEFAZ: " + StatusNF, "IntegracaoEmissorNF");
                                                            String RetornoSOAP = RetornoSefaz.ExtrairMSGXML(CaminhoXML, ConteudoXML, "2", "");
                                                            if (!String.IsNullOrWhiteSpace(RetornoSOAP))
                                                            {
                                                                String RetornoNF = RetornoSefaz.LerXML(RetornoSOAP, "2");
                                                                if (!String.IsNullOrWhiteSpace(RetornoNF) && RetornoNF.Contains("|"))
                                                                {
                                                                    String[] RetornoNFSplit = RetornoNF.Split('|');
                                                                    String CodRetornoNF = RetornoNFSplit[1];
                                                                    String cStatRetornoNF = RetornoNFSplit[2];
                                                                    String xMotivoRetornoNF = RetornoNFSplit[3];
                                                                    String chave = Path.GetFileNameWithoutExtension(CaminhoXML);
                                                                    chave = String.Join("", chave.ToCharArray().Where(Char.IsDigit));
                                                                    // As on the automatic path, only cStat "100" or
                                                                    // "150" attaches the stored sale XML. Other statuses
                                                                    // attach an empty string.
                                                                    if (cStatRetornoNF == "100" || cStatRetornoNF == "150")
                                                                    {
                                                                        String nomeXML = GeraXML.GravaRetornoVendasXMLNFCe(chave, CNPJEmitente);
                                                                        XDocument Xdoc = XDocument.Load(nomeXML);
                                                                        ConteudoXML = Xdoc.ToString();
                                                                    }
                                                                    else
                                                                    {
                                                                        ConteudoXML = "";
                                                                    }
                                                                    // Same layout as the automatic reply: SEFAZ's pipe
                                                                    // string followed by the Base64 XML and a closing
                                                                    // pipe.
                                                                    RetornoComando = RetornoNF+ Cryptografia.Base64Encode(ConteudoXML)+"|";
                                                                    LogsEmissorNF.GravaLogIntegracao.Log(CodRetornoNF + cStatRetornoNF + "-" + xMotivoRetornoNF, "IntegracaoEmissorNF");
                                                                }
                                                                else
                                                                {
                                                                    RetornoComando = "|ERRO:|000000|FALHA AO LER XML DE RETORNO DA SEFAZ|RETORNO:OK||";
                                                                    LogsEmissorNF.GravaLogIntegracao.Log("FALHA AO LER XML DE RETORNO DA SEFAZ!", "IntegracaoEmissorNF");
                                                                }
                                                            }
                                                            else
                                                            {
                                                                RetornoComando = "|ERRO:|000000|FALHA AO EXTRAIR MSG DO XML DE RETORNO DA SEFAZ|RETORNO:OK||";
                                                                LogsEmissorNF.GravaLogIntegracao.Log("FALHA AO EXTRAIR MSG DO XML DE RETORNO DA SEFAZ!", "IntegracaoEmissorNF");
                                                            }
                                                        }
                                                        else
                                                        {
                                                            RetornoComando = "|" + StatusNF + "|000000|" + ConteudoXML + "|RETORNO:OK||";
                                                            LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        RetornoComando = "|ERRO:|000000|FALHA DE COMUNICACAO COM A SEFAZ|RETORNO:OK||";
                                                        LogsEmissorNF.GravaLogIntegracao.Log("FALHA DE COMUNICACAO COM A SEFAZ!", "IntegracaoEmissorNF");
                                                    }
                                                }
                                                else
                                                {
                                                    RetornoComando = "|" + StatusNF + "|000000|" + ConteudoXML + "|RETORNO:OK||";
                                                    LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                                }
                                            }
                                            else
                                            {
                                                RetornoComando = "|ERRO:|000000|ERRO AO ASSINAR XML|RETORNO:OK||";
                                                LogsEmissorNF.GravaLogIntegracao.Log("ERRO AO ASSINAR XML!", "IntegracaoEmissorNF");
                                            }
                                        }
                                        else
                                        {
                                            RetornoComando = "|ERRO:|000000|CERTIFICADO NAO LOCALIZADO|RETORNO:OK||";
                                            LogsEmissorNF.GravaLogIntegracao.Log("CERTIFICADO NAO LOCALIZADO!", "IntegracaoEmissorNF");
                                        }
                                    }
                                    else
                                    {
                                        RetornoComando = "|" + StatusNF + "|000000|" + ConteudoXML + "|RETORNO:OK||";
                                        LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                    }
                                }
                                else if (TipoComandoWEB == "EnviarNF" && FormaEmissao == "Contingencia OFF-LINE" && SiglaUF != "SP")
                                {
                                    // For Contingencia OFF-LINE outside SP, every sale is
                                    // generated with "2", signed, given its digest and answered
                                    // with 999999. No SEFAZ call is made. The "|EnviarNF|NFCe||||"
                                    // string from 203 is discarded here.
                                    ResultadoNF = GeraXML.ConverteINIVendaNF(name_arq, CNPJEmitente, "2", "2");
                                    string[] XMLGeraOFFSplit = ResultadoNF.Split('|');
                                    StatusNF = XMLGeraOFFSplit[1];
                                    CaminhoXML = XMLGeraOFFSplit[2];
                                    ConteudoXML = XMLGeraOFFSplit[3];
                                    LogsEmissorNF.GravaLogIntegracao.Log("RETORNO COMANDO DE ENVIO: " + StatusNF, "IntegracaoEmissorNF");
                                    if (StatusNF == "OK:" && CaminhoXML != "" && ConteudoXML != "")
                                    {
                                        if (TipoCert == "A1")
                                        {
                                            caminhoCert = XMLEMISSOR.LeituraEmissorNF("CertA1Emitente");
                                            senhaCert = XMLEMISSOR.LeituraEmissorNF("SenhaA1Emitente");
                                        }
                                        if (File.Exists(caminhoCert))
                                        {
                                            LogsEmissorNF.GravaLogIntegracao.Log("ASSINATURA XML SEFAZ", "IntegracaoEmissorNF");
                                            certificado = new X509Certificate2(caminhoCert, senhaCert);
                                            String RetornoAssOFF = ComandosNF.AssinaturaXMLNF(CaminhoXML, caminhoCert, senhaCert, "2", "infNFe");
                                            if (RetornoAssOFF != "")
                                            {
                                                String[] RetornoAssOFFSplit = RetornoAssOFF.Split('|');
                                                StatusNF = RetornoAssOFFSplit[1];
                                                CaminhoXML = RetornoAssOFFSplit[2];
                                                ConteudoXML = RetornoAssOFFSplit[3];
                                                if (StatusNF == "OK:" && CaminhoXML != "" && ConteudoXML != "")
                                                {
                                                    // Without a digest the flow ends with the
                                                    // DIGESTVALUE failure reply. GravaDigestNFCeCont and
                                                    // the stored reply XML are never reached.
                                                    String RetornoDIGEST = RetornoSefaz.ExtrairDIGESTXML(CaminhoXML, "2");
                                                    if (!String.IsNullOrWhiteSpace(RetornoDIGEST))
                                                    {
                                                        GeraXML.GravaDigestNFCeCont(CaminhoXML, RetornoDIGEST, "2");
                                                        LogsEmissorNF.GravaLogIntegracao.Log("INICIANDO COMUNICACAO CONTINGENCIA", "IntegracaoEmissorNF");
                                                        if (!String.IsNullOrWhiteSpace(RetornoAssOFF) && RetornoAssOFF.Contains("|"))
                                                        {
                                                            if (StatusNF == "OK:" && CaminhoXML != "")
                                                            {
                                                                String CodRetornoNF = "OK:";
                                                                String cStatRetornoNF = "999999";
                                                                String xMotivoRetornoNF = "EMITIDA EM CONTINGENCIA";
                                                                String chave = Path.GetFileNameWithoutExtension(CaminhoXML);
                                                                chave = String.Join("", chave.ToCharArray().Where(Char.IsDigit));
                                                                // Builds the same fixed contingency line as on the
                                                                // automatic path, so callers parse every contingency
                                                                // sale the same way.
                                                                String RetornoNF = "|OK:|" + cStatRetornoNF + "|" + xMotivoRetornoNF + "|RETORNO:OK|";
                                                                String nomeXML = GeraXML.GravaRetornoVendasXMLNFCeCont(chave, CNPJEmitente);
                                                                XDocument Xdoc = XDocument.Load(nomeXML);
                                                                ConteudoXML = Xdoc.ToString();
                                                                RetornoComando = RetornoNF + Cryptografia.Base64Encode(ConteudoXML) + "|";
                                                                LogsEmissorNF.GravaLogIntegracao.Log(CodRetornoNF + cStatRetornoNF + "-" + xMotivoRetornoNF, "IntegracaoEmissorNF");
                                                            }
                                                            else
                                                            {
                                                                RetornoComando = "|ERRO:|000000|FALHA AO GERAR CONTINGENCIA|RETORNO:OK||";
                                                                LogsEmissorNF.GravaLogIntegracao.Log("FALHA AO GERAR CONTINGENCIA!", "IntegracaoEmissorNF");
                                                            }
                                                        }
                                                        else
                                                        {
                                                            RetornoComando = "|ERRO:|000000|FALHA AO GERAR CONTINGENCIA|RETORNO:OK||";
                                                            LogsEmissorNF.GravaLogIntegracao.Log("FALHA AO GERAR CONTINGENCIA!", "IntegracaoEmissorNF");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        RetornoComando = "|ERRO:|000000|FALHA AO EXTRAIR DIGESTVALUE DA CONTINGENCIA|RETORNO:OK||";
                                                        LogsEmissorNF.GravaLogIntegracao.Log("FALHA AO EXTRAIR DIGESTVALUE DA CONTINGENCIA!", "IntegracaoEmissorNF");
                                                    }
                                                }
                                                else
                                                {
                                                    RetornoComando = "|" + StatusNF + "|000000|" + ConteudoXML + "|RETORNO:OK||";
                                                    LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                                }
                                            }
                                            else
                                            {
                                                RetornoComando = "|ERRO:|000000|ERRO AO ASSINAR XML|RETORNO:OK||";
                                                LogsEmissorNF.GravaLogIntegracao.Log("ERRO AO ASSINAR XML!", "IntegracaoEmissorNF");
                                            }
                                        }
                                        else
                                        {
                                            RetornoComando = "|ERRO:|000000|CERTIFICADO NAO LOCALIZADO|RETORNO:OK||";
                                            LogsEmissorNF.GravaLogIntegracao.Log("CERTIFICADO NAO LOCALIZADO!", "IntegracaoEmissorNF");
                                        }
                                    }
                                    else
                                    {
                                        RetornoComando = "|" + StatusNF + "|000000|" + ConteudoXML + "|RETORNO:OK||";
                                        LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                    }

                                }
                                else if (ResultadoNF.Contains("|COMANDO INVALIDO|"))
                                {
                                    // The default case's invalid-command line is returned
                                    // unchanged. Its status field is "ERRO:".
                                    RetornoComando = ResultadoNF;
                                }
                                else
                                {
                                    // Catches commands whose first stage passed but matched no
                                    // branch. For example EnviarNF in SP with Contingencia
                                    // OFF-LINE, or with an unrecognised emission form, reaches
                                    // this line through the marker string from 203.
                                    StatusNF = "ERRO:";
                                    ConteudoXML = "SEM RETORNO PARA O COMANDO";
                                    RetornoComando = "|" + StatusNF + "|000000|" + ConteudoXML + "|RETORNO:OK||";
                                    LogsEmissorNF.GravaLogIntegracao.Log(StatusNF + "-" + ConteudoXML, "IntegracaoEmissorNF");
                                }     
                            }
                            else
                            {
                                // Reached when the first stage yields null, blank or pipe-less
                                // text, such as a failed GeraXMLNF or ConverteINIVendaNF call.
                                // Nothing is signed or sent.
                                RetornoComando = "|ERRO:|000000|FALHA AO ENVIAR PARA SEFAZ|RETORNO:OK||";
                                LogsEmissorNF.GravaLogIntegracao.Log("FALHA AO ENVIAR PARA SEFAZ!", "IntegracaoEmissorNF");
                            }
                        }
                        else
                        {
                            // Logs the URL to help match the bad request. The reply says the
                            // command could not be read.
                            RetornoComando = "|ERRO:|000000|ERRO LEITURA DO COMANDO|RETORNO:OK||";
                            LogsEmissorNF.GravaLogIntegracao.Log("URL RECEBIDA: " + UrlRecebida, "IntegracaoEmissorNF");
                            LogsEmissorNF.GravaLogIntegracao.Log("ERRO LEITURA DO COMANDO!", "IntegracaoEmissorNF");
                        }
                    }
                    else
                    {
                        // A body that is empty or has no pipe gets this fixed greeting as plain
                        // text, not a pipe line.
                        RetornoComando = "Bem vindo!! API para desenvolvedores se integrar ao sistema QuateMex, Boa Sorte!!";
                        LogsEmissorNF.GravaLogIntegracao.Log("URL RECEBIDA: " + UrlRecebida, "IntegracaoEmissorNF");
                    }
                }
                catch (Exception ex)
                {
                    // Line breaks are stripped from the exception message so the reply stays on
                    // one line. "a\r\nb" becomes "ab". The loop then goes on to write this reply
                    // and serve the next request.
                    RetornoComando = "|ERRO:|000000|" + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", "") + "|RETORNO:OK||";
                    LogsEmissorNF.GravaLogIntegracao.Log("FALHA NO COMANDO: " + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "IntegracaoEmissorNF");
                }
                LogsEmissorNF.GravaLogIntegracao.Log("FIM INTEGRACAO VIA API", "IntegracaoEmissorNF");
                // The reply goes out whatever happened above, so every accepted request gets a
                // response before the next GetContext.
                HttpListenerResponse response = context.Response;
                // ContentLength64 must be the byte count, not the character count. "É" is one
                // character but two UTF-8 bytes, and the header set on the next line uses
                // buffer.Length.
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(RetornoComando);
                response.ContentLength64 = buffer.Length;
                System.IO.Stream output = response.OutputStream;
                output.Write(buffer, 0, buffer.Length);
                // Closing the output stream completes the response. The caller has the reply
                // before any restart or exit below runs.
                output.Close();
                // Restart and close only once the answer has gone out.
                switch (RestartEmissorNF)
                {
                    // Restart is checked before exit. A request sets only one of the two flags,
                    // since they come from different commands.
                    case "SIM":
                        LogsEmissorNF.GravaLogIntegracao.Log("COMANDO REINICIAR EMISSORNF!", "IntegracaoEmissorNF");
                        // Application.Restart shuts the application down and starts a new
                        // instance, which begins listening again when it calls Conect.
                        Application.Restart();
                        break;
                }
                // Exit is checked second and runs only when FecharEmissorNF set the flag.
                switch (FechaEmissorNF)
                {
                    case "SIM":
                        LogsEmissorNF.GravaLogIntegracao.Log("COMANDO FECHAR EMISSORNF!", "IntegracaoEmissorNF");
                        // Application.Exit closes the application's windows and message loops. The
                        // listener thread is a background thread, so it does not keep the process
                        // running afterwards.
                        Application.Exit();
                        break;
                }
            }
        }
    }
}
