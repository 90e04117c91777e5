using System;
using System.Collections.Generic;

namespace NorleNix
{
    /// <summary>
    /// Tipo de produto voucher da carteira digital devolvido pelo autorizador (TipoCampo 546).
    /// </summary>
    public class CarteiraDigitalVoucher
    {
        /// <summary>
        /// One row of the table below. Find hands back the shared instance from Lista, and the
        /// setters are public, so changing Codigo or Nome on a result alters every later lookup.
        /// </summary>
        public class CarteiraDigitalTipoVoucherConst
        {
            public string Codigo { get; set; }
            public string Nome { get; set; }
            /// <summary>
            /// Código e nome separados por '|', como "01|Crédito".
            /// </summary>
            public string CodigoNome
            {
                get { return Codigo + "|" + Nome; }
            }
        }

        public class CarteiraDigitalTipoVoucher
        {
            /// <summary>
            /// Codigo must stay numeric: each lookup runs Convert.ToInt32 on every entry, so a
            /// non-numeric code would make Find throw FormatException.
            /// </summary>
            private static readonly List<CarteiraDigitalTipoVoucherConst> Lista = new List<CarteiraDigitalTipoVoucherConst>
            {
                new CarteiraDigitalTipoVoucherConst { Codigo = "00", Nome = "Não é voucher" },
                new CarteiraDigitalTipoVoucherConst { Codigo = "01", Nome = "Alimentação" },
                new CarteiraDigitalTipoVoucherConst { Codigo = "02", Nome = "Refeição" },
                new CarteiraDigitalTipoVoucherConst { Codigo = "03", Nome = "Cultura" },
                new CarteiraDigitalTipoVoucherConst { Codigo = "04", Nome = "Premiação" },
                new CarteiraDigitalTipoVoucherConst { Codigo = "05", Nome = "Benefício" },
                new CarteiraDigitalTipoVoucherConst { Codigo = "06", Nome = "Farmácia" },
                new CarteiraDigitalTipoVoucherConst { Codigo = "07", Nome = "Múltiplo" },
                new CarteiraDigitalTipoVoucherConst { Codigo = "99", Nome = "Outros" },
            };

            /// <summary>
            /// Null quando o código não está na tabela.
            /// </summary>
            public static CarteiraDigitalTipoVoucherConst RetornarTipoVoucher(int _codigo)
            {
                // The match is numeric, not textual: 1 finds "01" and 99 finds "99". A number with
                // no row, such as 8 or -1, gives null.
                return Lista.Find(p => Convert.ToInt32(p.Codigo) == _codigo);
            }
        }
    }
}
