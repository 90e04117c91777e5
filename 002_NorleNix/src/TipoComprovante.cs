using System.Collections.Generic;

namespace NorleNix
{
    /// <summary>
    /// Tipo dos comprovantes entregues em seguida pela biblioteca TEF (TipoCampo 123).
    /// </summary>
    public class TipoComprovante
    {
        /// <summary>
        /// Find returns the shared instance, so a change to Codigo or Nome here is seen by later
        /// lookups. CodigoNome is rebuilt on each read, e.g. "04|GERENCIAL".
        /// </summary>
        public class ComprovanteTipoConst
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

        public class ComprovanteTipo
        {
            /// <summary>
            /// The codes run from "00" to "10" with no gaps; any other value gives null.
            /// </summary>
            private static readonly List<ComprovanteTipoConst> Lista = new List<ComprovanteTipoConst>
            {
                new ComprovanteTipoConst { Codigo = "00", Nome = "COMPRAS" },
                new ComprovanteTipoConst { Codigo = "01", Nome = "VOUCHER" },
                new ComprovanteTipoConst { Codigo = "02", Nome = "CHEQUE" },
                new ComprovanteTipoConst { Codigo = "03", Nome = "PAGAMENTO" },
                new ComprovanteTipoConst { Codigo = "04", Nome = "GERENCIAL" },
                new ComprovanteTipoConst { Codigo = "05", Nome = "CB" },
                new ComprovanteTipoConst { Codigo = "06", Nome = "RECARGA CELULAR" },
                new ComprovanteTipoConst { Codigo = "07", Nome = "RECARGA BONUS" },
                new ComprovanteTipoConst { Codigo = "08", Nome = "RECARGA PRESENTE" },
                new ComprovanteTipoConst { Codigo = "09", Nome = "RECARGA SP TRANS" },
                new ComprovanteTipoConst { Codigo = "10", Nome = "MEDICAMENTOS" },
            };

            /// <summary>
            /// Null quando o código não está na tabela.
            /// </summary>
            public static ComprovanteTipoConst RetornarComprovanteTipo(string _codigo)
            {
                // The match is exact and ordinal: "4" does not find "04". A null code matches no
                // row and gives null.
                return Lista.Find(p => p.Codigo == _codigo);
            }
        }
    }
}
