using System.Xml;
using System.Xml.XPath;

namespace NorleNix
{
    public class DadosTEF
    {
        public string Ler(string Tag, string Atrib)
        {
            // Only the first element with the tag is read; the loop exits after one pass.
            string x = null;
            string arq = "C:\\\\CalsarexPDV\\\\Parameters\\\\tef.xml";
            XmlDocument doc5 = new XmlDocument();
            doc5.Load(arq);
            XmlNodeList y = doc5.GetElementsByTagName(Tag);
            for (int i = 0; i < y.Count; ++i)
            {
                x = y[i].Attributes[Atrib].Value;
                break;
            }
            // With no matching tag x stays null and the value is empty; a missing attribute throws
            // inside the loop instead.
            return x ?? "";
        }
    }
}
