using System.Collections.Generic;

namespace NorleNix
{
    /// <summary>
    /// Rede autorizadora (instituição que processou a transação) da biblioteca TEF (TipoCampo 131).
    /// </summary>
    public class RedeAutorizador
    {
        /// <summary>
        /// Find returns the shared instance from Lista, so a change to Codigo or Nome through a
        /// result alters every later lookup.
        /// </summary>
        public class RedeAutorizadoraConst
        {
            public string Codigo { get; set; }
            public string Nome { get; set; }
        }

        public class RedeAutorizadora
        {
            /// <summary>
            /// Every Codigo has exactly five digits, zero-padded, because lookups pad the input to
            /// five characters. A row with a shorter or longer code could never be found.
            /// </summary>
            private static readonly List<RedeAutorizadoraConst> Lista = new List<RedeAutorizadoraConst>
            {
                new RedeAutorizadoraConst { Codigo = "00000", Nome = "Outro, não definido" },
                new RedeAutorizadoraConst { Codigo = "00001", Nome = "Tecban" },
                new RedeAutorizadoraConst { Codigo = "00002", Nome = "ITAÚ" },
                new RedeAutorizadoraConst { Codigo = "00003", Nome = "BRADESCO" },
                new RedeAutorizadoraConst { Codigo = "00004", Nome = "Visanet - Especificação 200001" },
                new RedeAutorizadoraConst { Codigo = "00005", Nome = "Redecard" },
                new RedeAutorizadoraConst { Codigo = "00006", Nome = "Amex" },
                new RedeAutorizadoraConst { Codigo = "00007", Nome = "SOLLO" },
                new RedeAutorizadoraConst { Codigo = "00008", Nome = "E CAPTURE" },
                new RedeAutorizadoraConst { Codigo = "00009", Nome = "Serasa" },
                new RedeAutorizadoraConst { Codigo = "00010", Nome = "SPC Brasil" },
                new RedeAutorizadoraConst { Codigo = "00011", Nome = "SERASA DETALHADO" },
                new RedeAutorizadoraConst { Codigo = "00012", Nome = "TELEDATA" },
                new RedeAutorizadoraConst { Codigo = "00013", Nome = "ACSP" },
                new RedeAutorizadoraConst { Codigo = "00014", Nome = "ACSP DETALHADO" },
                new RedeAutorizadoraConst { Codigo = "00015", Nome = "TECBIZ" },
                new RedeAutorizadoraConst { Codigo = "00016", Nome = "CDL DF" },
                new RedeAutorizadoraConst { Codigo = "00017", Nome = "Repom" },
                new RedeAutorizadoraConst { Codigo = "00018", Nome = "STANDBY" },
                new RedeAutorizadoraConst { Codigo = "00019", Nome = "EDMCARD" },
                new RedeAutorizadoraConst { Codigo = "00020", Nome = "CREDICESTA" },
                new RedeAutorizadoraConst { Codigo = "00021", Nome = "Banrisul" },
                new RedeAutorizadoraConst { Codigo = "00022", Nome = "ACC CARD" },
                new RedeAutorizadoraConst { Codigo = "00023", Nome = "Clubcard" },
                new RedeAutorizadoraConst { Codigo = "00024", Nome = "ACPR" },
                new RedeAutorizadoraConst { Codigo = "00025", Nome = "Vidalink" },
                new RedeAutorizadoraConst { Codigo = "00026", Nome = "CCC_WEB" },
                new RedeAutorizadoraConst { Codigo = "00027", Nome = "Ediguay" },
                new RedeAutorizadoraConst { Codigo = "00028", Nome = "Carrefour" },
                new RedeAutorizadoraConst { Codigo = "00029", Nome = "Softway" },
                new RedeAutorizadoraConst { Codigo = "00030", Nome = "Multicheque" },
                new RedeAutorizadoraConst { Codigo = "00031", Nome = "Ticket combustível" },
                new RedeAutorizadoraConst { Codigo = "00032", Nome = "YAMADA" },
                new RedeAutorizadoraConst { Codigo = "00033", Nome = "Citibank" },
                new RedeAutorizadoraConst { Codigo = "00034", Nome = "Infocard" },
                new RedeAutorizadoraConst { Codigo = "00035", Nome = "BESC" },
                new RedeAutorizadoraConst { Codigo = "00036", Nome = "EMS" },
                new RedeAutorizadoraConst { Codigo = "00037", Nome = "CHEQUE CASH" },
                new RedeAutorizadoraConst { Codigo = "00038", Nome = "Central Card" },
                new RedeAutorizadoraConst { Codigo = "00039", Nome = "Drogaraia" },
                new RedeAutorizadoraConst { Codigo = "00040", Nome = "OUTRO SERVIÇO" },
                new RedeAutorizadoraConst { Codigo = "00041", Nome = "Edenred" },
                new RedeAutorizadoraConst { Codigo = "00042", Nome = "EPAY GIFT" },
                new RedeAutorizadoraConst { Codigo = "00043", Nome = "Parati" },
                new RedeAutorizadoraConst { Codigo = "00044", Nome = "TOKORO" },
                new RedeAutorizadoraConst { Codigo = "00045", Nome = "Coopercred" },
                new RedeAutorizadoraConst { Codigo = "00046", Nome = "SERVCEL" },
                new RedeAutorizadoraConst { Codigo = "00047", Nome = "Sorocred" },
                new RedeAutorizadoraConst { Codigo = "00048", Nome = "Vital" },
                new RedeAutorizadoraConst { Codigo = "00049", Nome = "SAX FINANCEIRA" },
                new RedeAutorizadoraConst { Codigo = "00050", Nome = "Formosa" },
                new RedeAutorizadoraConst { Codigo = "00051", Nome = "Hipercard" },
                new RedeAutorizadoraConst { Codigo = "00052", Nome = "Tricard" },
                new RedeAutorizadoraConst { Codigo = "00053", Nome = "CHECK OK" },
                new RedeAutorizadoraConst { Codigo = "00054", Nome = "Policard" },
                new RedeAutorizadoraConst { Codigo = "00055", Nome = "Cetelem Carrefour" },
                new RedeAutorizadoraConst { Codigo = "00056", Nome = "LEADER" },
                new RedeAutorizadoraConst { Codigo = "00057", Nome = "Consórcio Credicard Venezuela" },
                new RedeAutorizadoraConst { Codigo = "00058", Nome = "GAZINCRED" },
                new RedeAutorizadoraConst { Codigo = "00059", Nome = "Telenet" },
                new RedeAutorizadoraConst { Codigo = "00060", Nome = "Cheque Pré" },
                new RedeAutorizadoraConst { Codigo = "00061", Nome = "Brasil Card" },
                new RedeAutorizadoraConst { Codigo = "00062", Nome = "Epharma" },
                new RedeAutorizadoraConst { Codigo = "00063", Nome = "Total" },
                new RedeAutorizadoraConst { Codigo = "00064", Nome = "Consórcio Amex Venezuela" },
                new RedeAutorizadoraConst { Codigo = "00065", Nome = "GAX" },
                new RedeAutorizadoraConst { Codigo = "00066", Nome = "Peralta" },
                new RedeAutorizadoraConst { Codigo = "00067", Nome = "SERVIDOR PAGAMENTO" },
                new RedeAutorizadoraConst { Codigo = "00068", Nome = "BANESE" },
                new RedeAutorizadoraConst { Codigo = "00069", Nome = "RESOMAQ" },
                new RedeAutorizadoraConst { Codigo = "00070", Nome = "Sysdata" },
                new RedeAutorizadoraConst { Codigo = "00071", Nome = "CDL POA" },
                new RedeAutorizadoraConst { Codigo = "00072", Nome = "BIGCARD" },
                new RedeAutorizadoraConst { Codigo = "00073", Nome = "DTRANSFER" },
                new RedeAutorizadoraConst { Codigo = "00074", Nome = "VIAVAREJO" },
            };

            /// <summary>
            /// O código vem com até 5 dígitos: "5" e "00005" acham a mesma rede. Null quando não está na tabela.
            /// </summary>
            public static RedeAutorizadoraConst RetornarAutorizadora(string _codigo)
            {
                // The input is trimmed and then left-padded with zeros: " 21 " becomes "00021"
                // (Banrisul). PadLeft never shortens, so "000021" keeps six characters and finds
                // nothing. Letters are kept, so "A1" becomes "000A1" and gives null. A null code
                // throws NullReferenceException from Trim on the first comparison.
                return Lista.Find(p => p.Codigo == _codigo.Trim().PadLeft(5, '0'));
            }
        }
    }
}
