/*
 * Returns one attribute of the first element with a given tag from the PDV XML file, which is
 * reloaded on every call.
 */
using System.Xml;
using System.Xml.XPath;

namespace NorleNix
{
    public class DadosPDV
    {
        public string Ler(string Tag, string Atrib)
        {
            string valor = null;
            string arq = "C:\\\\CalsarexPDV\\\\Parameters\\\\pdv.xml";
            XmlDocument doc = new XmlDocument();
            doc.Load(arq);
            XmlNodeList elementos = doc.GetElementsByTagName(Tag);
            for (int i = 0; i < elementos.Count; ++i)
            {
                // Attributes[Atrib] is null for an absent attribute, so .Value throws here.
                valor = elementos[i].Attributes[Atrib].Value;
                break;
            }
            // Empty when the tag is absent, because valor is still null here.
            return valor ?? "";
        }
    }
}
