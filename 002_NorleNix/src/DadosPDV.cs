using System.Xml;
using System.Xml.XPath;

namespace NorleNix
{
    public class DadosPDV
    {
        public string Ler(string Tag, string Atrib)
        {
            // Only the first element with the tag in pdv.xml counts; later ones are ignored.
            string x = null;
            string arq = "C:\\\\CalsarexPDV\\\\Parameters\\\\pdv.xml";
            XmlDocument doc5 = new XmlDocument();
            doc5.Load(arq);
            XmlNodeList y = doc5.GetElementsByTagName(Tag);
            for (int i = 0; i < y.Count; ++i)
            {
                x = y[i].Attributes[Atrib].Value;
                break;
            }
            // Empty when the tag is absent, because x is still null here.
            return x ?? "";
        }
    }
}
