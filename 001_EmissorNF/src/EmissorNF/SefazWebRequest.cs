/*
 * Sends one NF-e SOAP request to a SEFAZ web service and archives both sides of the exchange.
 * RequestWebService first checks the certificate's expiry and maps TipoComando to an archive
 * folder and an optional XSD name. It then reads the request XML from a file and has the nested
 * Envelopar class wrap it in a SOAP 1.2 envelope. The envelope is saved under an Envio folder and,
 * when a schema applies, validated, with the result only logged. Finally it POSTs the envelope
 * with the client certificate, saves the reply under a matching Retorno folder, and returns a
 * pipe-delimited status string; every call shares one static cookie container.
 */
using System;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Net;
using System.Text;
using System.IO;
using EmissorNF;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Schema;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Net.Cache;
using System.Net.Security;

namespace EmissorNF
{

    public class SefazWebRequest
    {

        /// <summary>
        /// Static, so every request made by any caller in the process sends and receives cookies
        /// through this same container.
        /// </summary>
        private static CookieContainer cookies = new CookieContainer();

        //Recupera as credenciais do Certificado A1 ou Certificado A3
        public static async Task<string> RequestWebService(string XML, string wsURL, string action, X509Certificate2 certificado, string CNPJ, string TipoComando, string TipoMSG)
        {
            
            // GetExpirationDateString gives the expiry as a local-time string, which
            // Convert.ToDateTime parses back with the current culture so it can be compared with
            // DateTime.Now below.
            string validadeCert = certificado.GetExpirationDateString();
            DateTime dataCert = Convert.ToDateTime(validadeCert);

            string Retorno = null;
            string XMLSoap = null;
            string nomeXMLRetSoap = null;
            string nomePasta = null;
            string nomeSchema = null;

            try
            {
                // The certificate counts as valid only strictly before its expiry instant;
                // otherwise nothing is built or sent and the expired-certificate error string is
                // returned.
                if (DateTime.Now < dataCert)
                {
                    // Picks the archive subfolder and the XSD file prefix. A TipoComando not
                    // listed here leaves both null, so the folder paths lose that segment and
                    // Envelopar produces only an XML declaration.
                    switch (TipoComando)
                    {
                        case "NFeStatusServico4":
                            nomePasta = "StatusServico";
                            nomeSchema = "consStatServ_v";
                            break;
                        case "NFeAutorizacao4":
                            nomePasta = "Autorizacao";
                            nomeSchema = "enviNFe_v";
                            break;
                        case "NFeConsultaProtocolo4":
                            nomePasta = "ConsultaProtocolo";
                            break;
                        case "NFeInutilizacao4":
                            nomePasta = "Inutilizacao";
                            nomeSchema = "inutNFe_v";
                            break;
                        case "NFeRecepcaoEvento4":
                            nomePasta = "RecepcaoEvento";
                            break;
                    }

                    // If either XML or CNPJ is an empty string, the whole send is skipped and the
                    // method returns null.
                    if (XML != "" && CNPJ != "")
                    {
                        LerXML XMLEMISSOR = new LerXML();
                        // TimeOutWS is in seconds; a configured value of 30 becomes 30000 ms for
                        // both timeouts set on the request.
                        var TimeOutWS = XMLEMISSOR.LeituraEmissorNF("TimeOutWS"); //TimeOutWS
                        var VersaoWS = XMLEMISSOR.LeituraEmissorNF("VersaoWS"); //Versao Manual
                        var TimeOutSefaz = Convert.ToInt32(TimeOutWS) * 1000;
                        // Month then four-digit year, so archives are grouped per month under each
                        // command folder.
                        String mesano = DateTime.Now.ToString("MMyyyy");
                        // XML is a file path; its name without extension prefixes every archived
                        // file, so requests and replies for the same input can be matched.
                        string nomearq = Path.GetFileNameWithoutExtension(XML);
                        // ENVIO
                        string DirEnvio = GetDiretorios.getLocal() + "History\\" + CNPJ.Replace(".", "").Replace("-", "").Replace("/", "") + "\\EmissorNF\\Envio\\" + nomePasta + "\\" + mesano + "\\";
                        // RETORNO
                        string DirRetorno = GetDiretorios.getLocal() + "History\\" + CNPJ.Replace(".", "").Replace("-", "").Replace("/", "") + "\\EmissorNF\\Retorno\\" + nomePasta + "\\" + mesano + "\\";

                        if (!Directory.Exists(DirEnvio))
                        {
                            // The path is built with backslashes; they are swapped for the
                            // platform separator only when creating the folder.
                            Directory.CreateDirectory(DirEnvio.Replace('\\', Path.DirectorySeparatorChar));
                        }

                        if (!Directory.Exists(DirRetorno))
                        {
                            Directory.CreateDirectory(DirRetorno.Replace('\\', Path.DirectorySeparatorChar));
                        }

                        if (!string.IsNullOrWhiteSpace(XML))
                        {
                            XmlDocument requestXmlSefaz = new XmlDocument();
                            // Load reads the request from disk; XML must be a path to a readable,
                            // well-formed file or Load throws, and that exception is not caught
                            // here.
                            requestXmlSefaz.Load(XML);
                            Envelopar newRequest = new Envelopar();
                            XMLSoap = newRequest.Construir(requestXmlSefaz, TipoComando, TipoMSG);

                            string nomeXMLSoap = DirEnvio + nomearq + "-soap.xml";

                            // The envelope is re-parsed and saved, so the schema check below runs
                            // against this archived copy rather than the raw XMLSoap string.
                            XDocument XdocSoap = System.Xml.Linq.XDocument.Parse(XMLSoap.Trim());
                            XdocSoap.Save(nomeXMLSoap);

                            //NÃO VALIDA SCHEMAS DO CONSULTAR PROTOCOLO E DA RECEPÇÃO DE EVENTO
                            if (!string.IsNullOrWhiteSpace(nomeSchema))
                            {
                                SchemasXML validadorXML = new SchemasXML();
                                // VersaoWS is used twice: with commas and dots stripped for the
                                // folder and verbatim in the file name, so a value such as 9.99
                                // gives folder 999 and file enviNFe_v9.99.xsd.
                                string DirXMLXSD = GetDiretorios.getLocal() + "Schemas\\NF\\" + VersaoWS.Replace(",", "").Replace(".", "") + "\\" + nomeSchema + VersaoWS + ".xsd";

                                if (File.Exists(DirXMLXSD))
                                {
                                    // The validation outcome is only logged; the request is sent
                                    // whether or not it passes.
                                    bool ok = validadorXML.ValidarXml(nomeXMLSoap, DirXMLXSD, TipoMSG);
                                    if (!ok)
                                    {
                                        // TipoMSG "1" writes to the EmissorNF log and "2" to the
                                        // IntegracaoEmissorNF log; any other value logs nothing.
                                        // The same split is used throughout.
                                        if (TipoMSG == "1")
                                        {
                                            LogsEmissorNF.GravaLog.Log("XML NF INVALIDO!", "EmissorNF");
                                        }
                                        else if (TipoMSG == "2")
                                        {
                                            LogsEmissorNF.GravaLogIntegracao.Log("XML NF INVALIDO!", "IntegracaoEmissorNF");
                                        }
                                    }
                                    else
                                    {
                                        if (TipoMSG == "1")
                                        {
                                            LogsEmissorNF.GravaLog.Log("XML NF VALIDO!", "EmissorNF");
                                        }
                                        else if (TipoMSG == "2")
                                        {
                                            LogsEmissorNF.GravaLogIntegracao.Log("XML NF VALIDO!", "IntegracaoEmissorNF");
                                        }
                                    }
                                }
                                else
                                {
                                    if (TipoMSG == "1")
                                    {
                                        LogsEmissorNF.GravaLog.Log("ATENÇÃO SCHEMA NÃO ENCONTRADO: "+ DirXMLXSD, "EmissorNF");
                                    }
                                    else if (TipoMSG == "2")
                                    {
                                        LogsEmissorNF.GravaLogIntegracao.Log("ATENÇÃO SCHEMA NÃO ENCONTRADO: " + DirXMLXSD, "IntegracaoEmissorNF");
                                    }
                                }
                            }
                        }

                        // SecurityProtocol is process-wide, so this changes TLS settings for every
                        // later connection made through ServicePointManager in the application.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                        // Definimos o tipo de politica
                        // Politica de cache padrao para as requisicoes HTTP.
                        HttpRequestCachePolicy policy = new HttpRequestCachePolicy(HttpRequestCacheLevel.Default);
                        // Sets the default cache policy for all HttpWebRequests in the process;
                        // this request then overrides it with NoCacheNoStore so a reply is never
                        // served from cache.
                        HttpWebRequest.DefaultCachePolicy = policy;

                        // Cria a URL
                        Uri urlpost = new Uri(wsURL);

                        // Cria o objeto HttpWebRequest
                        HttpWebRequest httpPostConsultaNFe = (HttpWebRequest)WebRequest.Create(urlpost);
                        HttpRequestCachePolicy noCachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                        httpPostConsultaNFe.CachePolicy = noCachePolicy;
                        // UTF-8, as the header declares, so accented text in the invoice goes out as
                        // it was archived, validated and signed.
                        byte[] byte1 = Encoding.UTF8.GetBytes(XMLSoap);
                        // The SOAPAction header carries the action argument unchanged.
                        httpPostConsultaNFe.Headers.Add("SOAPAction", action);
                        httpPostConsultaNFe.CookieContainer = cookies;
                        // KeepAlive false closes the connection after the exchange instead of
                        // returning it to the pool.
                        httpPostConsultaNFe.KeepAlive = false;
                        // Timeout bounds GetRequestStream and GetResponse; ReadWriteTimeout bounds
                        // the writes and reads on the streams.
                        httpPostConsultaNFe.Timeout = TimeOutSefaz;
                        httpPostConsultaNFe.ReadWriteTimeout = TimeOutSefaz;
                        // A null Proxy sends the request directly, ignoring any system proxy
                        // setting.
                        httpPostConsultaNFe.Proxy = null;
                        // SOAP 1.2 content type, matching the soap12 namespace that Envelopar
                        // writes.
                        httpPostConsultaNFe.ContentType = "application/soap+xml; charset=utf-8;";
                        httpPostConsultaNFe.Method = "POST";
                        ServicePointManager.Expect100Continue = true;
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11;
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        httpPostConsultaNFe.ProtocolVersion = HttpVersion.Version11;
                        // The certificate checked for expiry above is presented as the TLS client
                        // certificate.
                        httpPostConsultaNFe.ClientCertificates.Add(certificado);
                        // Must equal the UTF-8 byte count, not the string length: an accented
                        // character takes two bytes.
                        httpPostConsultaNFe.ContentLength = byte1.Length;

                        // Envia os dados para o servidor
                        Stream PostData = httpPostConsultaNFe.GetRequestStream();
                        // The whole body is written and the stream closed before GetResponse,
                        // which is when the reply is awaited.
                        PostData.Write(byte1, 0, byte1.Length);
                        PostData.Close();
                        //POST
                        // Define o objeto Response 
                        HttpWebResponse responsePost = (HttpWebResponse)httpPostConsultaNFe.GetResponse();
                        // Le o ResponseStream
                        Stream istreamPost = responsePost.GetResponseStream();
                        // Cria um StreamReader
                        StreamReader strRespotaUrlConsultaNFe = new StreamReader(istreamPost, Encoding.UTF8);
                        // Closes this request's connection group after the response stream has
                        // been obtained; the body is read afterwards from that stream.
                        httpPostConsultaNFe.ServicePoint.CloseConnectionGroup(httpPostConsultaNFe.ConnectionGroupName);
                        httpPostConsultaNFe = null;

                        // Recupera os dados do StreamReader
                        string ConteudoXML = NormalizarStrings.RemoverAcentos(strRespotaUrlConsultaNFe.ReadToEnd());


                        // An empty or whitespace reply is not archived, leaving nomeXMLRetSoap
                        // null, so the path segment of the result string comes out empty.
                        if (!string.IsNullOrWhiteSpace(ConteudoXML))
                        {
                            nomeXMLRetSoap = DirRetorno + nomearq + "-ret-soap.xml";

                            // Parse throws if the reply is not well-formed XML; that exception is
                            // not a WebException and leaves the method unhandled.
                            XDocument XdocRetSoap = System.Xml.Linq.XDocument.Parse(ConteudoXML.Trim());
                            XdocRetSoap.Save(nomeXMLRetSoap);
                        }


                        // Success format is "|OK:|" path "|" reply "|RETORNO:OK|"; the raw reply
                        // text is embedded, so callers split on the pipes around it.
                        Retorno = "|OK:|" + nomeXMLRetSoap + "|" + ConteudoXML + "|RETORNO:OK|";

                    }



                }
                else
                {
                    // The error format keeps the same shape with an empty path field and
                    // "RETORNO:OK" at the end, so callers tell success from failure by the leading
                    // OK or ERRO marker.
                    Retorno = "|ERRO:||" + "CERTIFICADO VENCIDO: " + validadeCert + "|RETORNO:OK|";
                }

            }
            catch (WebException ex)
            {
                // WebException covers HTTP error statuses, timeouts and connection or TLS
                // failures. The logged message has line breaks removed to keep it on one log line,
                // while the returned text keeps them.
                if (TipoMSG == "1")
                {
                    LogsEmissorNF.GravaLog.Log("RETORNO SEFAZ FALHOU: " + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "EmissorNF");
                }
                else if (TipoMSG == "2")
                {
                    LogsEmissorNF.GravaLogIntegracao.Log("RETORNO SEFAZ FALHOU: " + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "IntegracaoEmissorNF");
                }
                Retorno = "|ERRO:||" + "RETORNO SEFAZ FALHOU: " + ex.Message + "|RETORNO:OK|";
            }

            // All work above runs synchronously; Task.FromResult wraps the finished string, so the
            // await completes at once.
            return await Task.FromResult(Retorno);
        }


        /// <summary>
        /// Matches the RemoteCertificateValidationCallback signature and accepts a server
        /// certificate only when SslPolicyErrors reports no error at all.
        /// </summary>
        public bool RetornoValidacao(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErros)
        {
            return sslPolicyErros == SslPolicyErrors.None;
        }


        /// <summary>
        /// Wraps a request document in the SOAP 1.2 envelope text, with the body element namespace
        /// built from the command name.
        /// </summary>
        public class Envelopar
        {
            /// <summary>
            /// Returns the envelope as a string starting with a UTF-8 XML declaration; the
            /// document's content is embedded by copying the OuterXml of its last top-level node.
            /// </summary>
            public string Construir(XmlNode xml, string TipoComando, string TipoMSG)
            {
                StringBuilder dados = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                try
                {
                    // These three commands embed the document's last node directly inside
                    // nfeDadosMsg, with no extra wrapper element.
                    if (TipoComando == "NFeStatusServico4" || TipoComando == "NFeConsultaProtocolo4" || TipoComando == "NFeInutilizacao4")
                    {
                        dados.Append("<soap12:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" ");
                        dados.Append("xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" ");
                        dados.Append("xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">");
                        dados.Append("<soap12:Body>");
                        dados.Append("<nfeDadosMsg xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/" + TipoComando + "\" > ");
                        // For an XmlDocument, LastChild is the last top-level node, which is the
                        // root element when the file ends with it; the XML declaration is left out
                        // this way.
                        dados.Append(xml.LastChild.OuterXml);
                        dados.Append("</nfeDadosMsg>");
                        dados.Append("</soap12:Body>");
                        dados.Append("</soap12:Envelope>");
                    }
                    else if (TipoComando == "NFeRecepcaoEvento4")
                    {
                        var XMLEMISSOR = new LerXML();
                        var VersaoWS = XMLEMISSOR.LeituraEmissorNF("VersaoWS"); //Versao Manual

                        dados.Append("<soap12:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" ");
                        dados.Append("xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" ");
                        dados.Append("xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">");
                        dados.Append("<soap12:Body>");
                        dados.Append("<nfeDadosMsg xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/" + TipoComando + "\" > ");
                        // Events are wrapped in an envEvento element with a fixed versao of 1.00
                        // and idLote 1, around the document's last node.
                        dados.Append("<envEvento xmlns =\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.00\"><idLote>1</idLote>");
                        dados.Append(xml.LastChild.OuterXml);
                        dados.Append("</envEvento>");
                        dados.Append("</nfeDadosMsg>");
                        dados.Append("</soap12:Body>");
                        dados.Append("</soap12:Envelope>");
                    }
                    else if (TipoComando == "NFeAutorizacao4")
                    {
                        var XMLEMISSOR = new LerXML();
                        var VersaoWS = XMLEMISSOR.LeituraEmissorNF("VersaoWS"); //Versao Manual

                        dados.Append("<soap12:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" ");
                        dados.Append("xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" ");
                        dados.Append("xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">");
                        dados.Append("<soap12:Body>");
                        dados.Append("<nfeDadosMsg xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/" + TipoComando + "\" > ");
                        // Authorization wraps the document in enviNFe, whose versao is the
                        // configured VersaoWS read just above, with idLote 1 and indSinc 1.
                        dados.Append("<enviNFe xmlns =\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + VersaoWS + "\"><idLote>1</idLote><indSinc>1</indSinc>");
                        dados.Append(xml.LastChild.OuterXml);
                        dados.Append("</enviNFe>");
                        dados.Append("</nfeDadosMsg>");
                        dados.Append("</soap12:Body>");
                        dados.Append("</soap12:Envelope>");
                    }


                }
                catch (Exception ex)
                {
                    // On any exception the failure is logged and the text built so far is still
                    // returned, so the caller may receive an incomplete envelope, for example the
                    // declaration and opening tags when LastChild is null.
                    if (TipoMSG == "1")
                    {
                        LogsEmissorNF.GravaLog.Log("RETORNO SEFAZ FALHOU: " + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "EmissorNF");
                    }
                    else if (TipoMSG == "2")
                    {
                        LogsEmissorNF.GravaLogIntegracao.Log("RETORNO SEFAZ FALHOU: " + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "IntegracaoEmissorNF");
                    }
                }

                return dados.ToString();
            }
        }
        
    }
}
