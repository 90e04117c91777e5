/*
 * Returns one attribute of the first element with a given tag from the store XML file, which is
 * reloaded on each call.
 */
using System.Xml;
using System.Xml.XPath;

namespace NorleNix
{
    public class DadosLoja
    {
        public string Ler(string Tag, string Atrib)
        {
            string valor = null;
            string arq = "C:\\\\CalsarexPDV\\\\Parameters\\\\loja.xml";
            XmlDocument doc = new XmlDocument();
            doc.Load(arq);
            XmlNodeList elementos = doc.GetElementsByTagName(Tag);
            // Only the first match is read; a missing attribute on it throws.
            for (int i = 0; i < elementos.Count; ++i)
            {
                valor = elementos[i].Attributes[Atrib].Value;
                break;
            }
            // A missing tag leaves valor null, and the value is then empty.
            return valor ?? "";
        }
    }
}
