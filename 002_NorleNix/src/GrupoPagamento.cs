using System.Collections.Generic;

namespace NorleNix
{
    /// <summary>
    /// Grupo da modalidade de pagamento: os dois primeiros dígitos (xx) do TipoCampo 100 "xxnn" da biblioteca TEF.
    /// </summary>
    public class GrupoPagamento
    {
        /// <summary>
        /// Find returns the shared instance, so a change to Codigo or Nome here is seen by later
        /// lookups.
        /// </summary>
        public class ModalidadePagamentoGrupoConst
        {
            public string Codigo { get; set; }
            public string Nome { get; set; }
        }

        public class ModalidadePagamentoGrupo
        {
            /// <summary>
            /// Groups 04 and 06 to 97 have no row and give null.
            /// </summary>
            private static readonly List<ModalidadePagamentoGrupoConst> Lista = new List<ModalidadePagamentoGrupoConst>
            {
                new ModalidadePagamentoGrupoConst { Codigo = "00", Nome = "Cheque" },
                new ModalidadePagamentoGrupoConst { Codigo = "01", Nome = "Cartão de Débito" },
                new ModalidadePagamentoGrupoConst { Codigo = "02", Nome = "Cartão de Crédito" },
                new ModalidadePagamentoGrupoConst { Codigo = "03", Nome = "Cartão tipo Voucher" },
                new ModalidadePagamentoGrupoConst { Codigo = "05", Nome = "Cartão Fidelidade" },
                new ModalidadePagamentoGrupoConst { Codigo = "98", Nome = "Dinheiro" },
                new ModalidadePagamentoGrupoConst { Codigo = "99", Nome = "Outro tipo de cartão" },
            };

            /// <summary>
            /// Null quando o código não está na tabela.
            /// </summary>
            public static ModalidadePagamentoGrupoConst RetornarModalidadePagamentoGrupo(string _codigo)
            {
                // The match is exact and ordinal. "1" does not find "01", so pass both characters,
                // e.g. "02" taken from "0203". A null code matches no row and gives null.
                return Lista.Find(p => p.Codigo == _codigo);
            }
        }
    }
}
