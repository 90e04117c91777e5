/*
 * Builds each request or stored document as an XElement tree in the NF-e namespace. Salvar writes
 * the tree into a folder returned by Pasta. The request builders run inside Gravar, so an
 * exception becomes an error string instead of escaping, while the proc builders let exceptions
 * reach the caller. Issuer settings come from LerXML on each call, and sale data comes from the
 * INI file through LerINI. A contingency sale goes through these calls in order:
 * ConverteINIVendaNF queues it, it is signed outside this class, GravaDigestNFCeCont adds the
 * offline QR code, and after authorisation GravaRetornoVendasXMLNFCe joins it with the saved
 * reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace EmissorNF
{
    /// <summary>
    /// Writes the XML sent to the tax authority (layout 4.00 of the NF-e web services) and the
    /// documents kept from its replies, under History\&lt;CNPJ&gt;\. Each builder writes its XML to a
    /// file and returns "|OK:|&lt;file&gt;|&lt;xml&gt;|RETORNO:OK|" or "|ERRO:||&lt;message&gt;|RETORNO:OK|".
    /// File names carry the 44-digit access key and no other digit, since callers take the key
    /// from a file name's digits.
    /// </summary>
    public class GeraXML
    {
        /// <summary>
        /// Every element is created in this namespace. GravaDigestNFCeCont maps it to the XPath
        /// prefix "n" to find the same elements again.
        /// </summary>
        private static readonly XNamespace nfe = "http://www.portalfiscal.inf.br/nfe";
        /// <summary>
        /// Used for every decimal and date, so the separator is '.' whatever the machine's locale;
        /// for example, 12.5m with "0.00" gives "12.50".
        /// </summary>
        private static readonly CultureInfo ponto = CultureInfo.InvariantCulture;

        public static string StatusServicoEnvio(string nVersaoWS, string tpAmb, string cUF, string CNPJ, string TipoMSG)
        {
            return Gravar("GERA XML STATUS SERVICO", TipoMSG, () => Salvar(
                new XElement(nfe + "consStatServ", new XAttribute("versao", nVersaoWS),
                    new XElement(nfe + "tpAmb", tpAmb),
                    new XElement(nfe + "cUF", cUF),
                    new XElement(nfe + "xServ", "STATUS")),
                Pasta(CNPJ, "EmissorNF", "XML"), "StatusServico-ped-sta.xml"));
        }

        public static string ConsultaProtocoloEnvio(string nVersaoWS, string tpAmb, string cUF, string CNPJ, string chave, string TipoMSG)
        {
            return Gravar("GERA XML CONSULTA PROTOCOLO", TipoMSG, () => Salvar(
                new XElement(nfe + "consSitNFe", new XAttribute("versao", nVersaoWS),
                    new XElement(nfe + "tpAmb", tpAmb),
                    new XElement(nfe + "xServ", "CONSULTAR"),
                    new XElement(nfe + "chNFe", chave)),
                Pasta(CNPJ, "EmissorNF", "XML"), chave + "-ped-sit.xml"));
        }

        /// <summary>
        /// infInut's Id is "ID" + cUF + year (yy) + CNPJ + model + series (3) + first and last
        /// number (9 each); the caller signs infInut.
        /// </summary>
        public static string InutilizacaoEnvio(string nVersaoWS, string tpAmb, string cUF, string CNPJ, string mod, string TipoMSG, string serie, string nNFIni, string nNFFin, string xJust)
        {
            return Gravar("GERA XML INUTILIZACAO", TipoMSG, () =>
            {
                // Taken once, so the Id and the ano element carry the same two-digit year.
                string ano = DateTime.Now.ToString("yy");
                // Example: serie "1" becomes "001" and nNFIni "15" becomes "000000015". PadLeft
                // never shortens a longer value. The serie element keeps the unpadded value, and
                // the file name drops "ID", so the name holds only digits.
                string id = "ID" + cUF + ano + SoDigitos(CNPJ) + mod + serie.PadLeft(3, '0') + nNFIni.PadLeft(9, '0') + nNFFin.PadLeft(9, '0');
                return Salvar(
                    new XElement(nfe + "inutNFe", new XAttribute("versao", nVersaoWS),
                        new XElement(nfe + "infInut", new XAttribute("Id", id),
                            new XElement(nfe + "tpAmb", tpAmb),
                            new XElement(nfe + "xServ", "INUTILIZAR"),
                            new XElement(nfe + "cUF", cUF),
                            new XElement(nfe + "ano", ano),
                            new XElement(nfe + "CNPJ", SoDigitos(CNPJ)),
                            new XElement(nfe + "mod", mod),
                            new XElement(nfe + "serie", serie),
                            new XElement(nfe + "nNFIni", nNFIni),
                            new XElement(nfe + "nNFFin", nNFFin),
                            new XElement(nfe + "xJust", xJust))),
                    Pasta(CNPJ, "EmissorNF", "XML"), id.Substring(2) + "-ped-inu.xml");
            });
        }

        /// <summary>
        /// Cancellation event (type 110111, event layout 1.00); infEvento's Id is "ID110111" + key
        /// + sequence "01", and the caller signs infEvento.
        /// </summary>
        public static string CancelamentoEnvio(string nVersaoWS, string tpAmb, string cUF, string CNPJ, string mod, string TipoMSG, string chave, string xJust, string nProt)
        {
            // dhEvento is taken when the event is built, and nSeqEvento is fixed at "1" to match
            // the "01" at the end of the Id, so every call builds the first event for the key.
            return Gravar("GERA XML CANCELAMENTO", TipoMSG, () => Salvar(
                new XElement(nfe + "evento", new XAttribute("versao", "1.00"),
                    new XElement(nfe + "infEvento", new XAttribute("Id", "ID110111" + chave + "01"),
                        new XElement(nfe + "cOrgao", cUF),
                        new XElement(nfe + "tpAmb", tpAmb),
                        new XElement(nfe + "CNPJ", SoDigitos(CNPJ)),
                        new XElement(nfe + "chNFe", chave),
                        new XElement(nfe + "dhEvento", DataHora(DateTime.Now)),
                        new XElement(nfe + "tpEvento", "110111"),
                        new XElement(nfe + "nSeqEvento", "1"),
                        new XElement(nfe + "verEvento", "1.00"),
                        new XElement(nfe + "detEvento", new XAttribute("versao", "1.00"),
                            new XElement(nfe + "descEvento", "Cancelamento"),
                            new XElement(nfe + "nProt", nProt),
                            new XElement(nfe + "xJust", xJust)))),
                Pasta(CNPJ, "EmissorNF", "XML"), chave + "-ped-can.xml"));
        }

        /// <summary>
        /// Writes the NFC-e (model 65) of the sale in the INI file (sections and keys in the
        /// README). tipo "1": normal emission, with the QR code; tipo "2": offline contingency
        /// (tpEmis 9), written as the pending file History\&lt;CNPJ&gt;\Contingencia\NFCe\&lt;key&gt;-ped-env-lot.xml
        /// whose QR code GravaDigestNFCeCont fills once it is signed.
        /// </summary>
        public static string ConverteINIVendaNF(string iniFile, string CNPJ, string TipoMSG, string tipo)
        {
            return Gravar("GERA XML VENDA", TipoMSG, () =>
            {
                LerXML XMLEMISSOR = new LerXML();
                // Any tipo other than "2" builds a normal online sale.
                bool contingencia = tipo == "2";
                DateTime agora = DateTime.Now;
                string cUF = GetUF.codUFs(XMLEMISSOR.LeituraEmissorNF("UFEmitente"));
                string tpAmb = Ambiente();
                string serie = LerINI.LerValor(iniFile, "Identificacao", "serie");
                string nNF = LerINI.LerValor(iniFile, "Identificacao", "nNF");
                // Both values go into the access key, so when either is missing the build stops
                // before anything is written.
                if (serie == "" || nNF == "")
                {
                    throw new Exception("SERIE OU NUMERO DA NOTA NAO INFORMADO");
                }
                string tpEmis = contingencia ? "9" : "1";
                string cNF = GeradorcNF.GeneratecNF().ToString();
                // The parts before cNF have 2+4+14+2+3+9+1 = 35 digits, so the check below passes
                // only when the CNPJ has 14 digits after SoDigitos, serie and nNF fit their
                // padding, and cNF adds exactly 8 digits.
                string chave = cUF + agora.ToString("yyMM") + SoDigitos(CNPJ) + "65" + serie.PadLeft(3, '0') + nNF.PadLeft(9, '0') + tpEmis + cNF;
                // Any non-digit, such as a letter in the CNPJ or a serie longer than 3 characters,
                // fails here. Gravar then turns the exception into the error string.
                if (chave.Length != 43 || !chave.All(char.IsDigit))
                {
                    throw new Exception("DADOS PARA A CHAVE DE ACESSO INVALIDOS: " + chave);
                }
                // With the check digit the key reaches 44 digits; this value is used in the Id
                // "NFe"+key and in the file name.
                string cDV = GeradorDVNF.GerarDigitoVerificadorNFe(chave).ToString();
                chave += cDV;

                XElement ide = new XElement(nfe + "ide",
                    new XElement(nfe + "cUF", cUF),
                    new XElement(nfe + "cNF", cNF),
                    new XElement(nfe + "natOp", Ini(iniFile, "Identificacao", "natOp", "VENDA")),
                    new XElement(nfe + "mod", "65"),
                    new XElement(nfe + "serie", serie),
                    new XElement(nfe + "nNF", nNF),
                    new XElement(nfe + "dhEmi", DataHora(agora)),
                    new XElement(nfe + "tpNF", "1"),
                    new XElement(nfe + "idDest", "1"),
                    new XElement(nfe + "cMunFG", XMLEMISSOR.LeituraEmissorNF("CodMunicipioEmitente")),
                    new XElement(nfe + "tpImp", "4"),
                    new XElement(nfe + "tpEmis", tpEmis),
                    new XElement(nfe + "cDV", cDV),
                    new XElement(nfe + "tpAmb", tpAmb),
                    new XElement(nfe + "finNFe", "1"),
                    new XElement(nfe + "indFinal", "1"),
                    new XElement(nfe + "indPres", "1"),
                    new XElement(nfe + "procEmi", "0"),
                    new XElement(nfe + "verProc", "EmissorNF"));
                // dhCont uses the same instant as dhEmi.
                if (contingencia)
                {
                    ide.Add(new XElement(nfe + "dhCont", DataHora(agora)),
                            new XElement(nfe + "xJust", "SEM COMUNICACAO COM A SEFAZ NO MOMENTO DA EMISSAO"));
                }

                XElement emit = new XElement(nfe + "emit",
                    new XElement(nfe + "CNPJ", SoDigitos(CNPJ)),
                    new XElement(nfe + "xNome", XMLEMISSOR.LeituraEmissorNF("RazaoSocialEmitente")),
                    new XElement(nfe + "enderEmit",
                        new XElement(nfe + "xLgr", XMLEMISSOR.LeituraEmissorNF("LogradouroEmitente")),
                        new XElement(nfe + "nro", XMLEMISSOR.LeituraEmissorNF("NumeroEmitente")),
                        new XElement(nfe + "xBairro", XMLEMISSOR.LeituraEmissorNF("BairroEmitente")),
                        new XElement(nfe + "cMun", XMLEMISSOR.LeituraEmissorNF("CodMunicipioEmitente")),
                        new XElement(nfe + "xMun", XMLEMISSOR.LeituraEmissorNF("MunicipioEmitente")),
                        new XElement(nfe + "UF", XMLEMISSOR.LeituraEmissorNF("UFEmitente")),
                        new XElement(nfe + "CEP", XMLEMISSOR.LeituraEmissorNF("CEPEmitente")),
                        new XElement(nfe + "cPais", "1058"),
                        new XElement(nfe + "xPais", "BRASIL")),
                    new XElement(nfe + "IE", XMLEMISSOR.LeituraEmissorNF("IEEmitente")),
                    new XElement(nfe + "CRT", XMLEMISSOR.LeituraEmissorNF("CRTEmitente")));

                XElement infNFe = new XElement(nfe + "infNFe", new XAttribute("Id", "NFe" + chave), new XAttribute("versao", "4.00"), ide, emit);

                // The dest element is added only when a CPF is given; otherwise the sale has no
                // recipient.
                string CPF = LerINI.LerValor(iniFile, "Destinatario", "CPF");
                if (CPF != "")
                {
                    infNFe.Add(new XElement(nfe + "dest", new XElement(nfe + "CPF", CPF), new XElement(nfe + "indIEDest", "9")));
                }

                decimal vNF = 0;
                // Reads Produto001, Produto002 and so on, stopping at the first section without
                // cProd, so a gap in the numbering drops every later item.
                for (int i = 1; LerINI.ExisteValor(iniFile, "Produto" + i.ToString("000"), "cProd"); i++)
                {
                    string secao = "Produto" + i.ToString("000");
                    decimal qCom = Numero(LerINI.LerValor(iniFile, secao, "qCom"));
                    decimal vUnCom = Numero(LerINI.LerValor(iniFile, secao, "vUnCom"));
                    // Rounded per item before summing. Example: qCom 1.5 × vUnCom 3.99 = 5.985,
                    // which Math.Round's default midpoint-to-even rule gives as 5.98.
                    decimal vProd = Math.Round(qCom * vUnCom, 2);
                    string cEAN = Ini(iniFile, secao, "cEAN", "SEM GTIN");
                    string uCom = Ini(iniFile, secao, "uCom", "UN");
                    vNF += vProd;
                    infNFe.Add(new XElement(nfe + "det", new XAttribute("nItem", i),
                        new XElement(nfe + "prod",
                            new XElement(nfe + "cProd", LerINI.LerValor(iniFile, secao, "cProd")),
                            new XElement(nfe + "cEAN", cEAN),
                            new XElement(nfe + "xProd", LerINI.LerValor(iniFile, secao, "xProd")),
                            new XElement(nfe + "NCM", LerINI.LerValor(iniFile, secao, "NCM")),
                            new XElement(nfe + "CFOP", Ini(iniFile, secao, "CFOP", "5102")),
                            new XElement(nfe + "uCom", uCom),
                            new XElement(nfe + "qCom", qCom.ToString("0.0000", ponto)),
                            new XElement(nfe + "vUnCom", vUnCom.ToString("0.00", ponto)),
                            new XElement(nfe + "vProd", vProd.ToString("0.00", ponto)),
                            new XElement(nfe + "cEANTrib", cEAN),
                            new XElement(nfe + "uTrib", uCom),
                            new XElement(nfe + "qTrib", qCom.ToString("0.0000", ponto)),
                            new XElement(nfe + "vUnTrib", vUnCom.ToString("0.00", ponto)),
                            new XElement(nfe + "indTot", "1")),
                        new XElement(nfe + "imposto",
                            new XElement(nfe + "ICMS", new XElement(nfe + "ICMSSN102",
                                new XElement(nfe + "orig", Ini(iniFile, secao, "orig", "0")),
                                new XElement(nfe + "CSOSN", Ini(iniFile, secao, "CSOSN", "102")))),
                            new XElement(nfe + "PIS", new XElement(nfe + "PISNT", new XElement(nfe + "CST", "07"))),
                            new XElement(nfe + "COFINS", new XElement(nfe + "COFINSNT", new XElement(nfe + "CST", "07"))))));
                }
                // Also reached when every item's value rounds to zero, not only when there are no
                // Produto sections.
                if (vNF == 0)
                {
                    throw new Exception("VENDA SEM PRODUTOS");
                }

                XElement ICMSTot = new XElement(nfe + "ICMSTot");
                // Every total is written as "0.00" except vProd and vNF, which both carry the item
                // sum.
                foreach (string campo in new[] { "vBC", "vICMS", "vICMSDeson", "vFCP", "vBCST", "vST", "vFCPST", "vFCPSTRet", "vProd", "vFrete", "vSeg", "vDesc", "vII", "vIPI", "vIPIDevol", "vPIS", "vCOFINS", "vOutro", "vNF" })
                {
                    ICMSTot.Add(new XElement(nfe + campo, (campo == "vProd" || campo == "vNF" ? vNF : 0m).ToString("0.00", ponto)));
                }

                // Without a payment section the sale is paid in cash (tPag 01).
                XElement pag = new XElement(nfe + "pag");
                decimal vPagos = 0;
                // Payment sections are read like products: Pagamento001 onward, stopping at the
                // first section without vPag.
                for (int i = 1; LerINI.ExisteValor(iniFile, "Pagamento" + i.ToString("000"), "vPag"); i++)
                {
                    decimal vPag = Numero(LerINI.LerValor(iniFile, "Pagamento" + i.ToString("000"), "vPag"));
                    vPagos += vPag;
                    pag.Add(new XElement(nfe + "detPag",
                        new XElement(nfe + "tPag", Ini(iniFile, "Pagamento" + i.ToString("000"), "tPag", "01")),
                        new XElement(nfe + "vPag", vPag.ToString("0.00", ponto))));
                }
                // Reached when there are no payment sections or their values sum to zero; a cash
                // entry for the full vNF is then added.
                if (vPagos == 0)
                {
                    vPagos = vNF;
                    pag.Add(new XElement(nfe + "detPag", new XElement(nfe + "tPag", "01"), new XElement(nfe + "vPag", vNF.ToString("0.00", ponto))));
                }
                // The excess over the note total is written as change; for example, vNF 45.30 paid
                // with 50.00 gives vTroco "4.70".
                if (vPagos > vNF)
                {
                    pag.Add(new XElement(nfe + "vTroco", (vPagos - vNF).ToString("0.00", ponto)));
                }

                infNFe.Add(new XElement(nfe + "total", ICMSTot),
                           new XElement(nfe + "transp", new XElement(nfe + "modFrete", "9")),
                           pag);

                // Online QR code (version 2): key|2|tpAmb|CSC id|SHA-1 of that text and the CSC.
                string p = chave + "|2|" + tpAmb + "|" + IdCSC();
                // A contingency sale gets an empty qrCode here, which GravaDigestNFCeCont fills
                // once the file is signed.
                XElement infNFeSupl = new XElement(nfe + "infNFeSupl",
                    new XElement(nfe + "qrCode", contingencia ? "" : QRCode(p)),
                    new XElement(nfe + "urlChave", WebServiceNFCe("UrlChave")));

                XElement NFe = new XElement(nfe + "NFe", infNFe, infNFeSupl);
                // Online sales are written to EmissorNF\XML as <key>-nfe.xml, which is where
                // Documento looks for them later.
                return contingencia
                    ? Salvar(NFe, Pasta(CNPJ, "Contingencia", "NFCe"), chave + "-ped-env-lot.xml")
                    : Salvar(NFe, Pasta(CNPJ, "EmissorNF", "XML"), chave + "-nfe.xml");
            });
        }

        /// <summary>
        /// Puts the offline QR code into the signed contingency NFC-e: key|2|tpAmb|day of
        /// emission|vNF|hex of the DigestValue|CSC id|SHA-1 of that text and the CSC. Only
        /// infNFeSupl changes, outside the signed infNFe, so the signature stays valid.
        /// </summary>
        public static string GravaDigestNFCeCont(string xml, string digest, string TipoMSG)
        {
            return Gravar("GRAVA DIGEST CONTINGENCIA", TipoMSG, () =>
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(xml);
                XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("n", nfe.NamespaceName);
                // The Id is "NFe" followed by the key, so Substring(3) leaves the 44 digits.
                string chave = doc.SelectSingleNode("//n:infNFe/@Id", ns).Value.Substring(3);
                string tpAmb = doc.SelectSingleNode("//n:ide/n:tpAmb", ns).InnerText;
                // In the DataHora format, characters 8 and 9 are the day of the month.
                string dia = doc.SelectSingleNode("//n:ide/n:dhEmi", ns).InnerText.Substring(8, 2);
                string vNF = doc.SelectSingleNode("//n:ICMSTot/n:vNF", ns).InnerText;
                string p = chave + "|2|" + tpAmb + "|" + dia + "|" + vNF + "|" + Cryptografia.ObterHexDeString(digest) + "|" + IdCSC();
                // The file is saved in place; callers keep the same path.
                doc.SelectSingleNode("//n:infNFeSupl/n:qrCode", ns).InnerText = QRCode(p);
                doc.Save(xml);
                return xml;
            });
        }

        /// <summary>
        /// Writes the nfeProc (the signed NFC-e and the protNFe of the saved authorization reply)
        /// and returns its path.
        /// </summary>
        public static string GravaRetornoVendasXMLNFCe(string chave, string CNPJ)
        {
            // Documento searches the contingency folder before EmissorNF\XML, and the queued name
            // before "-nfe.xml". If neither file exists it throws, as does Resposta when no reply
            // is saved.
            return Salvar(new XElement(nfe + "nfeProc", new XAttribute("versao", "4.00"),
                    Documento(CNPJ, chave + "-ped-env-lot.xml", chave + "-nfe.xml"),
                    Resposta(CNPJ, "Autorizacao", chave, "protNFe", "4.00")),
                Pasta(CNPJ, "EmissorNF", "Autorizadas"), chave + "-procNFe.xml");
        }

        /// <summary>
        /// Writes the signed contingency NFC-e, with its offline QR code, for printing and returns
        /// its path.
        /// </summary>
        public static string GravaRetornoVendasXMLNFCeCont(string chave, string CNPJ)
        {
            // The queued file is copied under EmissorNF\Contingencia, so it stays available after
            // the pending file is deleted.
            return Salvar(Documento(CNPJ, chave + "-ped-env-lot.xml"), Pasta(CNPJ, "EmissorNF", "Contingencia"), chave + "-nfe-cont.xml");
        }

        /// <summary>
        /// Writes the procEventoNFe (the signed cancellation event and the retEvento of the saved
        /// reply) and returns its path.
        /// </summary>
        public static string GravaRetornoCancelamentoXMLNFCe(string chave, string CNPJ)
        {
            // Same lookup as the sale: the signed "-ped-can.xml" plus the newest RecepcaoEvento
            // reply for the key.
            return Salvar(new XElement(nfe + "procEventoNFe", new XAttribute("versao", "1.00"),
                    Documento(CNPJ, chave + "-ped-can.xml"),
                    Resposta(CNPJ, "RecepcaoEvento", chave, "retEvento", "1.00")),
                Pasta(CNPJ, "EmissorNF", "Canceladas"), chave + "-procEventoNFe.xml");
        }

        public static void EntradaContOFF()
        {
            FormaEmissao("Contingencia OFF-LINE");
        }

        public static void SaidaContOFF()
        {
            FormaEmissao("Normal ON-LINE");
        }

        /// <summary>Switches FormaEmissaoWS in QuateMex.xml.</summary>
        private static void FormaEmissao(string forma)
        {
            // PreserveWhitespace keeps the file's layout when it is saved back. The indexer throws
            // if the element is missing, and the exception reaches the caller.
            string arquivo = GetDiretorios.getLocal() + "QuateMex.xml";
            XmlDocument x = new XmlDocument();
            x.PreserveWhitespace = true;
            x.Load(arquivo);
            x.GetElementsByTagName("FormaEmissaoWS")[0].InnerText = forma;
            x.Save(arquivo);
        }

        private static string Gravar(string operacao, string TipoMSG, Func<string> gerar)
        {
            try
            {
                string arquivo = gerar();
                // Reads back what was just written, so the caller gets the file path and the exact
                // XML text in one string.
                return "|OK:|" + arquivo + "|" + File.ReadAllText(arquivo) + "|RETORNO:OK|";
            }
            catch (Exception ex)
            {
                string mensagem = operacao + " FALHOU: " + ex.Message;
                if (TipoMSG == "1")
                {
                    // Only TipoMSG "1" and "2" are logged; any other value returns the error
                    // silently.
                    LogsEmissorNF.GravaLog.Log(mensagem.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "EmissorNF");
                }
                else if (TipoMSG == "2")
                {
                    LogsEmissorNF.GravaLogIntegracao.Log(mensagem.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "IntegracaoEmissorNF");
                }
                // The file field is left empty, so splitting "|ERRO:||msg|RETORNO:OK|" on '|' puts
                // the message at index 3, as in the success layout.
                return "|ERRO:||" + mensagem + "|RETORNO:OK|";
            }
        }

        private static string Salvar(XElement raiz, string pasta, string nome)
        {
            string arquivo = Path.Combine(pasta, nome);
            // Written without indentation, so the saved text is the single line that Gravar
            // returns.
            new XDocument(new XDeclaration("1.0", "UTF-8", null), raiz).Save(arquivo, SaveOptions.DisableFormatting);
            return arquivo;
        }

        /// <summary>History\&lt;CNPJ&gt;\... next to the exe, created when missing.</summary>
        private static string Pasta(string CNPJ, params string[] partes)
        {
            // Directory.CreateDirectory does nothing when the folder already exists, so every call
            // can use it.
            string pasta = Path.Combine(new[] { GetDiretorios.getLocal() + "History", SoDigitos(CNPJ) }.Concat(partes).ToArray());
            Directory.CreateDirectory(pasta);
            return pasta;
        }

        /// <summary>
        /// The first of the named documents found, the pending contingency folder before the
        /// folder of the documents sent online.
        /// </summary>
        private static XElement Documento(string CNPJ, params string[] nomes)
        {
            // Lazily yields each name in both folders, contingency folder first; First stops at
            // the first existing file and throws InvalidOperationException when none exists.
            IEnumerable<string> arquivos = nomes.SelectMany(nome => new[] { Path.Combine(Pasta(CNPJ, "Contingencia", "NFCe"), nome), Path.Combine(Pasta(CNPJ, "EmissorNF", "XML"), nome) });
            return XElement.Load(arquivos.First(File.Exists));
        }

        /// <summary>
        /// The newest reply saved for the key (RetornoSefaz.ExtrairMSGXML keeps the inner element of
        /// protNFe or retEvento), as the named element.
        /// </summary>
        private static XElement Resposta(string CNPJ, string servico, string chave, string nome, string versao)
        {
            string pasta = Path.Combine(GetDiretorios.getLocal() + "History", SoDigitos(CNPJ), "EmissorNF", "Retorno", servico);
            // Searches subfolders for any reply whose name starts with the key and keeps the one
            // written last. Last throws when nothing matches.
            string arquivo = Directory.GetFiles(pasta, chave + "*-ret.xml", SearchOption.AllDirectories).OrderBy(File.GetLastWriteTimeUtc).Last();
            XElement resposta = XElement.Load(arquivo);
            // A reply already named protNFe or retEvento is used as it is; otherwise it is wrapped
            // in that element with the given version.
            return resposta.Name.LocalName == nome ? resposta : new XElement(nfe + nome, new XAttribute("versao", versao), resposta);
        }

        private static string QRCode(string p)
        {
            LerXML XMLEMISSOR = new LerXML();
            // The SHA-1 is taken over p followed by the CSC and is appended as the last '|' field
            // of p.
            return WebServiceNFCe("QRCode") + "?p=" + p + "|" + Cryptografia.GetHashSha1(p + XMLEMISSOR.LeituraEmissorNF("CSCEmitente"));
        }

        /// <summary>The CSC id without leading zeros.</summary>
        private static string IdCSC()
        {
            LerXML XMLEMISSOR = new LerXML();
            // Example: "000001" gives "1". A value that is not a number makes Convert.ToInt32
            // throw.
            return Convert.ToInt32(XMLEMISSOR.LeituraEmissorNF("IdCSCEmitente")).ToString();
        }

        private static string WebServiceNFCe(string servico)
        {
            LerXML XMLEMISSOR = new LerXML();
            return LerXML.LeituraWebService("65-NFCe", XMLEMISSOR.LeituraEmissorNF("UFEmitente"), XMLEMISSOR.LeituraEmissorNF("AmbienteWS"), servico);
        }

        private static string Ambiente()
        {
            LerXML XMLEMISSOR = new LerXML();
            // Any value other than "Producao" gives tpAmb "2".
            return XMLEMISSOR.LeituraEmissorNF("AmbienteWS") == "Producao" ? "1" : "2";
        }

        private static string Ini(string iniFile, string secao, string chave, string padrao)
        {
            string valor = LerINI.LerValor(iniFile, secao, chave);
            // An empty INI value counts as missing and is replaced by the default.
            return valor == "" ? padrao : valor;
        }

        private static decimal Numero(string valor)
        {
            // Accepts a comma as the decimal separator, e.g. "1,5" parses as 1.5.
            return decimal.Parse(valor.Replace(',', '.'), ponto);
        }

        private static string DataHora(DateTime data)
        {
            // zzz writes the machine's local UTC offset with a colon, e.g. "-03:00".
            return data.ToString("yyyy-MM-ddTHH:mm:sszzz", ponto);
        }

        private static string SoDigitos(string CNPJ)
        {
            // Removes only '.', '-' and '/'; the same rule builds the History folder name in
            // EmissorNF, so both point to the same folder.
            return CNPJ.Replace(".", "").Replace("-", "").Replace("/", "");
        }
    }
}
