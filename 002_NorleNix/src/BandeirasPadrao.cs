using System;
using System.Xml.Serialization;

namespace NorleNix
{
    public partial class BandeirasPadrao
    {
        public BandeirasPadrao()
        {
        }

        public class BandeiraPadraoConst
        {
            public string Codigo { get; set; }
            public string Nome { get; set; }
            public string Tipo { get; set; }

            public int CodigoInt
            {
                get
                {
                    // Blank or whitespace-only Codigo yields 0; any other text goes through
                    // Convert.ToInt32, so non-numeric or out-of-range codes throw.
                    if (!string.IsNullOrWhiteSpace(Codigo))
                        return Convert.ToInt32(Codigo);
                    else
                        return 0;
                }
            }

            public string NomeTipoCodigo
            {
                get
                {
                    // Without a Nome the result is empty even if Tipo and Codigo are set; "Visa",
                    // "C", "1" gives "Visa|C|1".
                    if (!string.IsNullOrWhiteSpace(Nome))
                        return Nome + "|" + Tipo + "|" + Codigo;
                    else
                        return "";
                }
            }
        }
    }
}
