using System.Collections.Generic;

namespace NorleNix
{
    /// <summary>
    /// Subgrupo da modalidade de pagamento: os dois últimos dígitos (nn) do TipoCampo 100 "xxnn" da biblioteca TEF.
    /// </summary>
    public class SubgrupoPagamento
    {
        /// <summary>
        /// Find returns the shared instance, so a change to Codigo or Nome here is seen by later
        /// lookups.
        /// </summary>
        public class ModalidadePagamentoSubGrupoConst
        {
            public string Codigo { get; set; }
            public string Nome { get; set; }
        }

        public class ModalidadePagamentoSubGrupo
        {
            /// <summary>
            /// Subgroups 06 to 98 have no row and give null.
            /// </summary>
            private static readonly List<ModalidadePagamentoSubGrupoConst> Lista = new List<ModalidadePagamentoSubGrupoConst>
            {
                new ModalidadePagamentoSubGrupoConst { Codigo = "00", Nome = "À vista" },
                new ModalidadePagamentoSubGrupoConst { Codigo = "01", Nome = "Pré-datado" },
                new ModalidadePagamentoSubGrupoConst { Codigo = "02", Nome = "Parcelado com financiamento pelo estabelecimento" },
                new ModalidadePagamentoSubGrupoConst { Codigo = "03", Nome = "Parcelado com financiamento pela administradora" },
                new ModalidadePagamentoSubGrupoConst { Codigo = "04", Nome = "À vista com juros" },
                new ModalidadePagamentoSubGrupoConst { Codigo = "05", Nome = "Crediário" },
                new ModalidadePagamentoSubGrupoConst { Codigo = "99", Nome = "Outro tipo de pagamento" },
            };

            /// <summary>
            /// Null quando o código não está na tabela.
            /// </summary>
            public static ModalidadePagamentoSubGrupoConst RetornarModalidadePagamentoSubGrupo(string _codigo)
            {
                // The match is exact and ordinal. "3" does not find "03", so pass both characters,
                // e.g. "03" from "0203". A null code matches no row and gives null.
                return Lista.Find(p => p.Codigo == _codigo);
            }
        }
    }
}
