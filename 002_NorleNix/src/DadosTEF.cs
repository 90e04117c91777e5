using System.Xml;
using System.Xml.XPath;

namespace NorleNix
{
    public class DadosTEF
    {
        public string Ler(string Tag, string Atrib)
        {
            // Only the first element with the tag is read; the loop exits after one pass.
            string valor = null;
            string arq = "C:\\\\CalsarexPDV\\\\Parameters\\\\tef.xml";
            XmlDocument doc = new XmlDocument();
            doc.Load(arq);
            XmlNodeList elementos = doc.GetElementsByTagName(Tag);
            for (int i = 0; i < elementos.Count; ++i)
            {
                valor = elementos[i].Attributes[Atrib].Value;
                break;
            }
            // With no matching tag valor stays null and the value is empty; a missing attribute
            // throws inside the loop instead.
            return valor ?? "";
        }
    }
}
