/*
 * Turns SEFAZ web service replies into status strings, saved message files and single values.
 * ExtrairMSGXML takes the SOAP reply text, keeps the protNFe or retEvento part (or the whole
 * nfeResultMsg body), and saves it to a file whose path it returns. LerXML and the other Extrair
 * readers load a file by path and pull out cStat, xMotivo, DigestValue, chNFe or nProt. Every
 * method catches its own exceptions: TipoMSG "1" logs through GravaLog, "2" through
 * GravaLogIntegracao, and any other value logs nothing, while the result falls back to null or to
 * an error string.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace EmissorNF
{
    public class RetornoSefaz
    {
        /// <summary>
        /// Builds a pipe-delimited status line from the first cStat and xMotivo in the file at path
        /// XMLSefaz; e.g. cStat "A" and xMotivo "B" give "|OK:|A|B|RETORNO:OK|". An empty path
        /// gives "|ERRO:|000|SEM RETORNO|RETORNO:OK|" without reading anything.
        /// </summary>
        public static string LerXML(string XMLSefaz, string TipoMSG)
        {
            string Retorno = null;
            string cStat = null;
            string xMotivo = null;
            try
            {
                if (XMLSefaz != "")
                {
                    XmlDocument x = new XmlDocument();
                    x.Load(XMLSefaz);
                    // OuterXml of the first child is the element's text for a plain text element,
                    // with XML escaping kept. A missing cStat or xMotivo makes the indexer return
                    // null, and the resulting NullReferenceException falls to the catch.
                    cStat = x.GetElementsByTagName("cStat")[0].ChildNodes[0].OuterXml;
                    xMotivo = x.GetElementsByTagName("xMotivo")[0].ChildNodes[0].OuterXml;
                    Retorno = "|OK:|" + cStat + "|" + xMotivo + "|RETORNO:OK|";
                }
                else
                {
                    cStat = "000";
                    xMotivo = "SEM RETORNO";
                    Retorno = "|ERRO:|" + cStat + "|" + xMotivo + "|RETORNO:OK|";
                }

            }
            catch (Exception ex)
            {
                if (TipoMSG == "1")
                {
                    // Line breaks are stripped so each failure stays on one log line; the returned
                    // string keeps the raw message.
                    LogsEmissorNF.GravaLog.Log("LEITURA RETORNO SEFAZ FALHOU: " + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "EmissorNF");
                }
                else
                {
                    if (TipoMSG == "2")
                    {
                        LogsEmissorNF.GravaLogIntegracao.Log("LEITURA RETORNO SEFAZ FALHOU: " + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "IntegracaoEmissorNF");
                    }
                }
                Retorno = "|ERRO:|000|LEITURA RETORNO SEFAZ FALHOU: " + ex.Message + "|RETORNO:OK|";
            }
            return Retorno;
        }

        /// <summary>
        /// Saves the useful part of a SOAP reply and returns the saved file's path. It returns null
        /// when either input is empty, when the reply lacks exactly one nfeResultMsg, or when any
        /// step throws.
        /// </summary>
        public static string ExtrairMSGXML(string nomeXMLSoap, string ConteudoXMLSoap, string TipoMSG, string ChavenomeXML)
        {
            string CaminhoXMLSoap = null;
            try
            {
                if ((ConteudoXMLSoap != "" && nomeXMLSoap != ""))
                {
                    // The output path drops "-soap" from the SOAP file name, e.g. "4321-soap.xml"
                    // becomes "4321.xml"; Save overwrites any existing file there.
                    string nomeXMLS = nomeXMLSoap.Replace("-soap", "");
                    if (String.IsNullOrEmpty(ChavenomeXML))
                    {
                        //recuperar nomeXML da chave
                        ChavenomeXML = System.IO.Path.GetFileNameWithoutExtension(nomeXMLSoap);
                        // With no key given, the key is every digit of the file name in order,
                        // e.g. "ab12-soap7.xml" gives "127".
                        ChavenomeXML = string.Join("", ChavenomeXML.ToCharArray().Where(char.IsDigit));
                    }
                    XmlDocument x = new XmlDocument();
                    x.LoadXml(ConteudoXMLSoap);
                    int excMSG = x.GetElementsByTagName("nfeResultMsg").Count;
                    if (excMSG == 1)
                    {
                        // The default is the markup of nfeResultMsg's first child, which is saved
                        // as is when neither protNFe nor retEvento occurs exactly once.
                        string ExtrairMSG = x.GetElementsByTagName("nfeResultMsg")[0].ChildNodes[0].OuterXml;
                        if (!string.IsNullOrWhiteSpace(ExtrairMSG))
                        {
                            int excNFE = x.GetElementsByTagName("protNFe").Count;
                            int excEvento = x.GetElementsByTagName("retEvento").Count;

                            // protNFe is checked first, so a reply with exactly one protNFe never
                            // takes the retEvento branch.
                            if (excNFE == 1)
                            {
                                string verProtNFe = x.GetElementsByTagName("protNFe")[0].ChildNodes[0].OuterXml;
                                if (!string.IsNullOrWhiteSpace(verProtNFe))
                                {
                                    string verInfProt = x.GetElementsByTagName("infProt")[0].ChildNodes[0].OuterXml;
                                    if (!string.IsNullOrWhiteSpace(verInfProt))
                                    {
                                        // The first chNFe anywhere in the reply is compared,
                                        // trimmed, with the key; on a mismatch ExtrairMSG keeps
                                        // the whole nfeResultMsg body.
                                        string verchNFE = x.GetElementsByTagName("chNFe")[0].ChildNodes[0].OuterXml;
                                        if (verchNFE.Trim() == ChavenomeXML.Trim())
                                        {
                                            ExtrairMSG = x.GetElementsByTagName("protNFe")[0].ChildNodes[0].OuterXml;
                                        }

                                    }
                                    else
                                    {
                                        // An empty ExtrairMSG makes XDocument.Parse below throw,
                                        // so nothing is saved and the method logs and returns
                                        // null.
                                        ExtrairMSG = "";
                                    }
                                }
                                else
                                {
                                    ExtrairMSG = "";
                                }
                            }
                            else if (excEvento == 1)
                            {
                                string verCanNFE = x.GetElementsByTagName("retEvento")[0].ChildNodes[0].OuterXml;
                                if (!string.IsNullOrWhiteSpace(verCanNFE))
                                {
                                    string verchNFE = x.GetElementsByTagName("chNFe")[0].ChildNodes[0].OuterXml;
                                    if (!string.IsNullOrWhiteSpace(verchNFE))
                                    {
                                        // Only the retEvento's first child is kept, and only when
                                        // some chNFe has non-blank text; the key itself is not
                                        // compared here.
                                        ExtrairMSG = verCanNFE;
                                    }
                                }
                                else
                                {
                                    ExtrairMSG = "";
                                }

                            }
                        }

                        // Trim removes surrounding whitespace before parsing; the path is returned
                        // only after Save succeeds.
                        XDocument doc = XDocument.Parse((ExtrairMSG).Trim());
                        doc.Save(nomeXMLS);

                        CaminhoXMLSoap = nomeXMLS;
                    }
                }
            }
            catch (Exception ex)
            {
                if (TipoMSG == "1")
                {
                    LogsEmissorNF.GravaLog.Log("LEITURA EXTRAI MSG SEFAZ FALHOU: " + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "EmissorNF");
                }
                else
                {
                    if (TipoMSG == "2")
                    {
                        LogsEmissorNF.GravaLogIntegracao.Log("LEITURA EXTRAI MSG SEFAZ FALHOU: " + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "IntegracaoEmissorNF");
                    }
                }
            }
            return CaminhoXMLSoap;
        }

        /// <summary>
        /// Returns the text of the file's only DigestValue. It returns null when the file is
        /// absent, when it has no DigestValue or several, or when the text is blank.
        /// </summary>
        public static string ExtrairDIGESTXML(string nomeXML, string TipoMSG)
        {
            string nDigestValue = null;
            try
            {
                if (System.IO.File.Exists(nomeXML))
                {
                    XmlDocument x = new XmlDocument();
                    x.Load(nomeXML);
                    int excProt = x.GetElementsByTagName("DigestValue").Count;
                    if (excProt == 1)
                    {
                        string verDigestValue = x.GetElementsByTagName("DigestValue")[0].ChildNodes[0].OuterXml;
                        if (!string.IsNullOrWhiteSpace(verDigestValue))
                        {
                            nDigestValue = verDigestValue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (TipoMSG == "1")
                {
                    LogsEmissorNF.GravaLog.Log("LEITURA EXTRAI DIGESTVALUE FALHOU: " + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "EmissorNF");
                }
                else
                {
                    if (TipoMSG == "2")
                    {
                        LogsEmissorNF.GravaLogIntegracao.Log("LEITURA EXTRAI DIGESTVALUE FALHOU: " + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "IntegracaoEmissorNF");
                    }
                }
            }
            return nDigestValue;
        }

        /// <summary>
        /// Returns the first chNFe text in the file, but only when the file holds exactly one
        /// protNFe with content; otherwise it returns null. A missing file makes Load throw, so the
        /// error is logged and null returned.
        /// </summary>
        public static string ExtrairCHAVEXML(string nomeXML, string TipoMSG)
        {
            string nChave = null;
            try
            {
                if (nomeXML != "")
                {
                    XmlDocument x = new XmlDocument();
                    x.Load(nomeXML);
                    int excProt = x.GetElementsByTagName("protNFe").Count;
                    if (excProt == 1)
                    {
                        string verProtNFe = x.GetElementsByTagName("protNFe")[0].ChildNodes[0].OuterXml;
                        if (!string.IsNullOrWhiteSpace(verProtNFe))
                        {
                            // The chNFe is looked up across the whole document, not only inside
                            // protNFe.
                            nChave = x.GetElementsByTagName("chNFe")[0].ChildNodes[0].OuterXml;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (TipoMSG == "1")
                {
                    LogsEmissorNF.GravaLog.Log("LEITURA EXTRAI CHAVE SEFAZ FALHOU: " + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "EmissorNF");
                }
                else
                {
                    if (TipoMSG == "2")
                    {
                        LogsEmissorNF.GravaLogIntegracao.Log("LEITURA EXTRAI CHAVE SEFAZ FALHOU: " + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "IntegracaoEmissorNF");
                    }
                }
            }
            return nChave;
        }

        /// <summary>
        /// Applies the same checks as ExtrairCHAVEXML but returns the first nProt text in the
        /// document instead of the key.
        /// </summary>
        public static string ExtrairPROTOCOLOXML(string nomeXML, string TipoMSG)
        {
            string nProt = null;
            try
            {
                if (nomeXML != "")
                {
                    XmlDocument x = new XmlDocument();
                    x.Load(nomeXML);
                    int excProt = x.GetElementsByTagName("protNFe").Count;
                    if (excProt == 1)
                    {
                        string verProtNFe = x.GetElementsByTagName("protNFe")[0].ChildNodes[0].OuterXml;
                        if (!string.IsNullOrWhiteSpace(verProtNFe))
                        {
                            nProt = x.GetElementsByTagName("nProt")[0].ChildNodes[0].OuterXml;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (TipoMSG == "1")
                {
                    LogsEmissorNF.GravaLog.Log("LEITURA EXTRAI PROTOCOLO SEFAZ FALHOU: " + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "EmissorNF");
                }
                else
                {
                    if (TipoMSG == "2")
                    {
                        LogsEmissorNF.GravaLogIntegracao.Log("LEITURA EXTRAI PROTOCOLO SEFAZ FALHOU: " + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "IntegracaoEmissorNF");
                    }
                }
            }
            return nProt;
        }

    }
}
