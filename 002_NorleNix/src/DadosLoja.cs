using System.Xml;
using System.Xml.XPath;

namespace NorleNix
{
    public class DadosLoja
    {
        public string Ler(string Tag, string Atrib)
        {
            // Reads the first matching element of loja.xml only, loading the whole file again on
            // every call.
            string x = null;
            string arq = "C:\\\\CalsarexPDV\\\\Parameters\\\\loja.xml";
            XmlDocument doc5 = new XmlDocument();
            doc5.Load(arq);
            XmlNodeList y = doc5.GetElementsByTagName(Tag);
            for (int i = 0; i < y.Count; ++i)
            {
                x = y[i].Attributes[Atrib].Value;
                break;
            }
            // A missing tag leaves x null, and the value is then empty.
            return x ?? "";
        }
    }
}
