/*
 * Reads single text values from XML files. One method takes the first element with a given tag
 * from a fixed configuration file, one does the same for any path, and one picks a web service
 * entry by document model, state and environment from per-model files in the
 * GetDiretorios.getLocal() directory. Every method returns an empty string when the file is
 * missing or nothing matches. A malformed file makes XmlDocument.Load or XDocument.Load throw to
 * the caller.
 */
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace EmissorNF
{
    public class LerXML
    {
        //Leitura geral do xml
        public string LeituraEmissorNF(string Tag)
        {
            string Retorno = "";
            string CaminhoXML = GetDiretorios.getLocal() + "QuateMex.xml";
            if (File.Exists(CaminhoXML))
            {
                XmlDocument x = new XmlDocument();
                x.Load(CaminhoXML);
                XmlNodeList nodes = x.GetElementsByTagName(Tag);

                // The loop body breaks on its first pass, so only the first match in document
                // order is returned; several matches still give one value.
                int n = 0;
                while (n < nodes.Count)
                {
                    Retorno = nodes[n].InnerText;
                    break;
                }
            }
            return Retorno;
        }

        public static string LeituraXMLCont(string nomeXML, string Tag)
        {
            string Retorno = "";
            if (File.Exists(nomeXML))
            {
                XmlDocument x = new XmlDocument();
                x.Load(nomeXML);
                XmlNodeList nodes = x.GetElementsByTagName(Tag);

                int n = 0;
                while (n < nodes.Count)
                {
                    Retorno = nodes[n].InnerText;
                    break;
                }
            }
            return Retorno;
        }

        public static string LeituraWebService(string ModeloNF, string SiglaUF, string AmbNF, string TagComando)
        {
            string xmlValue = "";
            string xmlCaminho = null;
            string BuscaTagP1 = null;
            // Only these two model strings select a file. Any other model leaves xmlCaminho and
            // BuscaTagP1 null, so the path below is only GetDiretorios.getLocal().
            switch (ModeloNF)
            {
                case "55-NFe":
                    xmlCaminho = "NFeWebServices.xml";
                    BuscaTagP1 = "NFe";
                    break;
                case "65-NFCe":
                    xmlCaminho = "NFCeWebServices.xml";
                    BuscaTagP1 = "NFCe";
                    break;
            }

            //Completar caminho onde esta gravado o WebServices

            string localWS = GetDiretorios.getLocal() + xmlCaminho;
            if (!string.IsNullOrWhiteSpace(localWS))
            {
                if (System.IO.File.Exists(localWS))
                {
                    XDocument doc = XDocument.Load(localWS);
                    var xmlTags = doc.Descendants("Estado");
                    // Each Estado element only gates the lookup by having non-blank text; the
                    // query inside ignores it and always selects the Estado elements whose UF
                    // attribute equals SiglaUF, so the first gating element whose query finds a
                    // direct AmbNF child ends the loop.
                    foreach (var tag in xmlTags)
                    {
                        string strtag = (string)tag; //para verificar se o conteudo da tag não é nulo
                        if (!string.IsNullOrWhiteSpace(strtag))
                        {
                            var xmlElements = from xml in doc.Descendants("Estado")
                                              where (string)xml.Attribute("UF") == SiglaUF
                                              select xml;

                            var xmlResult = xmlElements.Descendants(AmbNF).FirstOrDefault();
                            // Checks direct children of the matching state, while xmlResult
                            // searched all descendants; the element name read is BuscaTagP1 plus
                            // TagComando, e.g. "NFe" + TagComando; a command the state lacks gives "".
                            if (xmlElements.Elements(AmbNF).Any())
                            {
                                xmlValue = (string)xmlResult.Element(BuscaTagP1 + TagComando) ?? "";
                                break;
                            }
                        }
                    }
                }
            }
            return xmlValue;

        }
    }
}
