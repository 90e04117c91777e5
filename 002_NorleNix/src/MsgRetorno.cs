/*
 * Converts integer TEF return codes into Portuguese message text. Two independent static methods
 * each switch on the code. One handles codes returned when the TEF module is initialised, and the
 * other handles codes returned when a transaction is started or continued. Neither method keeps
 * state, so they can be called in any order. Codes with no case fall back to "Erro não definido",
 * and the transaction mapper also reports most positive codes as a refusal by the authoriser.
 */
using System;

namespace NorleNix
{
    public class MsgRetorno
    {
        /// <summary>
        /// Public static field, shared by all callers of the class.
        /// </summary>
        public static string sRetorno;

        /// <summary>
        /// Maps the initialisation return code; codes without a case, such as 4, 5 or any negative
        /// value, keep the fallback text set below.
        /// </summary>
        public static string RetornosIniciaTEF(int CodMSG)
        {
            try
            {
                // There is no default case, so this initial value is what unmatched codes return.
                string x = "Erro não definido";
                switch (CodMSG)
                {

                    // 0 is the only success code in this mapper.
                    case 0:
                        x = "Não ocorreu erro";
                        break;

                    case 1:
                        x = "Endereço IP inválido ou não resolvido";
                        break;

                    case 2:
                        x = "Código da loja inválido";
                        break;

                    case 3:
                        x = "Código de terminal inválido";
                        break;

                    case 6:
                        x = "Erro na inicialização do Tcp/Ip";
                        break;

                    case 7:
                        x = "Não encontrou a CliSiTef ou ela está com problemas";
                        break;

                    // Codes 8 and 9 produce the same message.
                    case 8:
                        x = "Configuração de servidores SiTef foi excedida.";
                        break;
                    case 9:
                        x = "Configuração de servidores SiTef foi excedida.";
                        break;


                    case 10:
                        x = "Erro de acesso na pasta CliSiTef (possível falta de permissão para escrita)";
                        break;

                    case 11:
                        x = "Dados inválidos passados pela automação.";
                        break;

                    case 12:
                        x = "Modo seguro não ativo(possível falta de configuração no servidor SiTef do arquivo.cha).";
                        break;

                    case 13:
                        x = "Caminho DLL inválido(o caminho completo das bibliotecas está muito grande).";
                        break;

                }
                return x;
            }
            catch (Exception e)
            {
                // An exception is returned as its message text rather than rethrown, so callers
                // get a string instead of an exception.
                return e.Message;
            }

        }

        /// <summary>
        /// Maps a transaction return code to its message: 0 is success, 10000 means the caller must
        /// invoke the continuation routine again, and negative codes are module errors.
        /// </summary>
        public static string RetornosIniciaTransacaoTEF(int CodMSG)
        {
            try
            {
                // This initial value matters, because cases that only break leave it unchanged.
                string x = "Erro não definido";
                switch (CodMSG)
                {

                    case 0:
                        x = "Sucesso na execução da função.";
                        break;

                    // 10000 is positive but is excluded from the refusal rule further down, so
                    // this text survives.
                    case 10000:
                        x = "Deve ser chamada a rotina de continuidade do processo.";
                        break;

                    // 50001 is likewise excluded below and keeps its pinpad message.
                    case 50001:
                        x = "PinPad não encontrado";
                        break;

                    case -1:
                        x = "Módulo não inicializado.O PDV tentou chamar alguma rotina sem antes executar a função configura.";
                        break;

                    case -2:
                        x = "Operação cancelada pelo operador.";
                        break;

                    case -3:
                        x = "O parâmetro função / modalidade é inexistente/inválido.";
                        break;

                    case -4:
                        x = "Falta de memória no PDV.";
                        break;

                    case -5:
                        x = "Sem comunicação com o SiTef.";
                        break;

                    case -6:
                        x = "Operação cancelada pelo usuário (no pinpad).";
                        break;

                    case -7:
                        x = "Reservado";
                        break;

                    case -8:
                        x = "A CliSiTef não possui a implementação da função necessária, provavelmente está desatualizada(a CliSiTefI é mais recente).";
                        break;

                    case -9:
                        x = "A automação chamou a rotina ContinuaFuncaoSiTefInterativo sem antes iniciar uma função iterativa.";
                        break;

                    case -10:
                        x = "Algum parâmetro obrigatório não foi passado pela automação comercial.";
                        break;

                    case -12:
                        x = "Erro na execução da rotina iterativa. Provavelmente o processo iterativo anterior não foi executado até o final(enquanto o retorno for igual a 10000).";
                        break;

                    case -13:
                        x = "Documento fiscal não encontrado nos registros da CliSiTef.Retornado em funções de consulta tais como ObtemQuantidadeTransaçõesPendentes.";
                        break;

                    case -15:
                        x = "Operação cancelada pela automação comercial.";
                        break;

                    case -20:
                        x = "Parâmetro inválido passado para a função.";
                        break;

                    case -21:
                        x = "Utilizada uma palavra proibida, por exemplo SENHA, para coletar dados em aberto no pinpad.Por exemplo na função ObtemDadoPinpadDiretoEx.";
                        break;

                    case -25:
                        x = "Erro no Correspondente Bancário: Deve realizar sangria.";
                        break;

                    case -30:
                        x = "Erro de acesso ao arquivo.Certifique-se que o usuário que roda a aplicação tem direitos de leitura/ escrita.";
                        break;


                    case -100:
                        x = "Erro interno do módulo.";
                        break;

                    // These cases set no text and only break, so -28 and the other bare cases
                    // return the initial "Erro não definido", the same as the default branch.
                    case -28:
                        break;

                    case -29:
                        break;

                    case -26:
                        break;

                    // -50 and the -40 to -43 group appear out of numeric order; case order has no
                    // effect in a switch on constants.
                    case -50:
                        x = "Transação não segura.";
                        break;

                    case -27:
                        break;

                    case -24:
                        break;

                    case -23:
                        break;

                    case -22:
                        break;

                    case -19:
                        break;

                    case -18:
                        break;

                    case -17:
                        break;

                    case -16:
                        break;

                    case -14:
                        break;

                    case -43:
                        x = "Problema na execução de alguma das rotinas no pinpad.";
                        break;

                    case -42:
                        x = "Reservado";
                        break;

                    case -41:
                        x = "Dados inválidos.";
                        break;

                    case -40:
                        x = "Transação negada pelo servidor SiTef.";
                        break;

                    case -11:
                        break;

                    // Also catches every positive code besides 10000 and 50001, and their text is
                    // then replaced below.
                    default:
                        x = "Erro não definido";
                        break;
                }

                // This runs after the switch and overrides it for positive codes. For example, 5
                // first gets "Erro não definido" from default, then becomes "Negada pelo
                // autorizador". 0 is not above zero and stays a success, and 10000 and 50001 are
                // exempt.
                if (CodMSG > 0 && CodMSG != 10000 && CodMSG != 50001)
                {
                    x = "Negada pelo autorizador";
                }


                return x;

            }
            catch (Exception e)
            {
                // As in the initialisation mapper, an exception becomes its message string.
                return e.Message;
            }
        }
    }
}
