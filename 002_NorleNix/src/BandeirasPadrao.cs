/*
 * Provides a fixed catalog of card brands as code, name and type records, with derived views for a
 * numeric code and a pipe-joined label. RetornarLista builds the records, and callers read
 * CodigoInt or NomeTipoCodigo from each entry.
 */
using System;
using System.Collections.Generic;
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

            /// <summary>
            /// Parses the zero-padded code, so "00011" yields 11; a blank code yields 0, while a
            /// non-numeric code makes Convert.ToInt32 throw FormatException.
            /// </summary>
            public int CodigoInt
            {
                get
                {
                    if (!string.IsNullOrWhiteSpace(Codigo))
                        return Convert.ToInt32(Codigo);
                    else
                        return 0;
                }
            }

            /// <summary>
            /// Joins name, type and code with "|", so Visa gives "Visa|C|00001" and the 00000
            /// entry, whose Tipo is empty, gives "Outro, não definido||00000". A blank Nome returns
            /// an empty string even when Codigo is set.
            /// </summary>
            public string NomeTipoCodigo
            {
                get
                {
                    if (!string.IsNullOrWhiteSpace(Nome))
                        return Nome + "|" + Tipo + "|" + Codigo;
                    else
                        return "";
                }
            }
        }

        public partial class BandeiraPadrao
        {
            /// <summary>
            /// Bandeiras da biblioteca TEF (TipoCampo 132); Tipo "C" crédito, "D" débito, "V" voucher.
            /// </summary>
            public static List<BandeiraPadraoConst> RetornarLista()
            {
                // Builds a new list on each call, so a caller's changes never reach later calls.
                return new List<BandeiraPadraoConst>
                {
                    new BandeiraPadraoConst { Codigo = "00000", Nome = "Outro, não definido", Tipo = "" },
                    new BandeiraPadraoConst { Codigo = "00001", Nome = "Visa", Tipo = "C" },
                    new BandeiraPadraoConst { Codigo = "00002", Nome = "Mastercard", Tipo = "C" },
                    new BandeiraPadraoConst { Codigo = "00004", Nome = "American Express", Tipo = "C" },
                    new BandeiraPadraoConst { Codigo = "00011", Nome = "JCB", Tipo = "C" },
                    new BandeiraPadraoConst { Codigo = "10014", Nome = "Discovery", Tipo = "V" },
                    new BandeiraPadraoConst { Codigo = "20001", Nome = "Maestro", Tipo = "D" },
                    new BandeiraPadraoConst { Codigo = "20002", Nome = "Visa Electron", Tipo = "D" },
                    new BandeiraPadraoConst { Codigo = "20137", Nome = "Telenet", Tipo = "D" },
                };
            }
        }
    }
}
