using System;
using System.Collections.Generic;

namespace NorleNix
{
    /// <summary>
    /// Tipo de produto da carteira digital devolvido pelo autorizador (TipoCampo 545).
    /// </summary>
    public class CarteiraDigitalTipoPagto
    {
        public class CarteiraDigitalTipoPagamentoConst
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

        public class CarteiraDigitalTipoPagamento
        {
            private static readonly List<CarteiraDigitalTipoPagamentoConst> Lista = new List<CarteiraDigitalTipoPagamentoConst>
            {
                new CarteiraDigitalTipoPagamentoConst { Codigo = "01", Nome = "Crédito" },
                new CarteiraDigitalTipoPagamentoConst { Codigo = "02", Nome = "Débito" },
                new CarteiraDigitalTipoPagamentoConst { Codigo = "04", Nome = "Pré-pago" },
                new CarteiraDigitalTipoPagamentoConst { Codigo = "05", Nome = "Frota" },
                new CarteiraDigitalTipoPagamentoConst { Codigo = "09", Nome = "Não definido" },
            };

            /// <summary>
            /// Null quando o código não está na tabela.
            /// </summary>
            public static CarteiraDigitalTipoPagamentoConst RetornarTipoPagamento(int _codigo)
            {
                return Lista.Find(p => Convert.ToInt32(p.Codigo) == _codigo);
            }
        }
    }
}
