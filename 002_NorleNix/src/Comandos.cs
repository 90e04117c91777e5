/*
 * Runs a card-payment session through the Sitef class in three steps that share the static result
 * fields below. IniciaTEF configures the library from the loja and tef settings.
 * IniciaTransacaoTEF reads the last line of the request IntPos.dat and then starts or finalises a
 * transaction. ContinuaTransacaoTEF keeps calling the library's continue function until the return
 * code is no longer 10000. Inside that loop each returned command is shown on the static NorleNix
 * controls, operator entries from those controls are sent back in the answer buffer, and returned
 * data fields go to the response IntPos.dat and the receipt files. Each method does its work only
 * when the tef "tipo" setting is "4" and reports "|code|message|", with the exception text as the
 * message on failure.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NorleNix
{
    /// <summary>
    /// Has only static members, so every call of every method reads and writes the same three
    /// result fields, and interleaved calls overwrite each other's results.
    /// </summary>
    public class Comandos
    {
        /// <summary>
        /// Last code returned by the Sitef class. It is never reset at the start of a method, so a
        /// call that never reaches the library reports the value left by an earlier call. That
        /// happens when tipo is not "4" or when an exception occurs before the library call.
        /// </summary>
        public static int iRetorno;
        /// <summary>
        /// Message text that goes with iRetorno. It comes from a MsgRetorno lookup, or is a fixed
        /// text after a finalisation. Like iRetorno it keeps its old value when no branch sets it.
        /// </summary>
        public static string sMensagem;    
        /// <summary>
        /// Result string built by each method as '|' + code + '|' + message + '|'. For example,
        /// code 0 with message "X" gives "|0|X|".
        /// </summary>
        public static string sRetorno;

        /// <summary>
        /// Sets up the library connection from the loja and tef settings and returns
        /// "|code|message|", where the message comes from MsgRetorno.RetornosIniciaTEF. Nothing is
        /// configured unless the tef tipo is exactly "4".
        /// </summary>
        public static async Task<string> IniciaTEF()
        {
            try
            {
                DadosLoja dadoslojaini = new DadosLoja();
                // The store's cnpj_cpf value is used only inside the Transparente parameter string
                // built below.
                string s_cnpj_cpf = dadoslojaini.Ler("loja", "cnpj_cpf");

                DadosTEF dadostef = new DadosTEF();
                // Four settings are read from the tef section. The tipo comparison below is an
                // exact string match, so a value such as "04" or " 4" skips configuration
                // entirely.
                string tiposocket = dadostef.Ler("tef", "tipo");
                string iptermediario = dadostef.Ler("tef", "ip");
                string codestab = dadostef.Ler("tef", "cod_estab");
                string codterm = dadostef.Ler("tef", "cod_term");

                if (tiposocket == "4")
                {
                    string EnderecoSitef = iptermediario;
                    // The second library argument gets the cod_estab setting from the tef section,
                    // not the store's cnpj_cpf read above.
                    string CNPJ_Cpf = codestab;
                    // The terminal id is "SW" followed by cod_term. For example, cod_term "01"
                    // gives "SW01".
                    string ID_Loja = "SW" + codterm;
                    // The IP address argument is always passed as an empty string.
                    string EnderecoIP = "";
                    // The store's cnpj_cpf becomes item 1 of the ParmsClient list; item 2 is a
                    // fixed value. For example, cnpj_cpf "123" produces
                    // "[ParmsClient=1=123;2=00000000000000]".
                    string Transparente = "[ParmsClient=1=" + s_cnpj_cpf + ";2=00000000000000]";

                    //Configura Intersitef
                    iRetorno = Sitef.ConfiguraIntSiTefInterativoEx(EnderecoSitef, CNPJ_Cpf, ID_Loja, EnderecoIP, Transparente);
                    // The awaited 300 ms pause hands control back to the caller without blocking
                    // the thread. The message lookup runs when the pause ends.
                    await Task.Delay(300);
                    // Turns the numeric configuration code into the text placed in the second
                    // field of the result.
                    sMensagem = MsgRetorno.RetornosIniciaTEF(iRetorno);
                }
                // When tipo is not "4" this still runs, reporting whatever iRetorno and sMensagem
                // held from the previous call.
                sRetorno = "|" + iRetorno + "|" + sMensagem + "|";
            }
            catch (Exception ex) //exceção
            {
                // Any exception becomes the message field. The code field is whatever iRetorno
                // already held, which can come from an earlier call if the failure happened before
                // the library was called.
                sRetorno = "|" + iRetorno + "|" + ex.Message + "|";
            }
            // Task.FromResult is already complete, so awaiting it just returns sRetorno. When tipo
            // is not "4" the method finishes without ever yielding.
            return await Task.FromResult(sRetorno);
        }

        /// <summary>
        /// Reads the request file and starts a sale or cancellation (type 1, 2 or 4) or
        /// finalises one (type 3). Returns "|code|message|".
        /// </summary>
        public static async Task<string> IniciaTransacaoTEF()
        {
            try
            {
                DadosTEF dadostef = new DadosTEF();
                // Same gate as IniciaTEF: with any tipo other than "4", no file is read and no
                // library function is called.
                string tiposocket = dadostef.Ler("tef", "tipo");

                if (tiposocket == "4")
                {
                    // The request file is read from the getReq directory. The IntPos.dat that
                    // ContinuaTransacaoTEF writes lives in the separate getResp directory.
                    string ArquivoIntPos = GetDiretorios.getReq() + "\\IntPos.dat";
                    // If the file does not exist the content stays empty. Splitting "" yields a
                    // single empty field, so reading index 1 below throws and the catch reports
                    // the error.
                    var conteudoarquivo = "";

                    //ler o arquivo .dat
                    if(File.Exists(ArquivoIntPos))
                    {
                       // Each ReadLine overwrites conteudoarquivo, so only the file's final line
                       // is used. An empty file leaves the content empty, with the same outcome as
                       // a missing file.
                       string arquivoIntPosRead;
                        StreamReader readerArquivo = new StreamReader(ArquivoIntPos);
                        while ((arquivoIntPosRead = readerArquivo.ReadLine()) != null)
                        {
                            conteudoarquivo = arquivoIntPosRead;
                        }
                        // The reader is closed right after the loop, releasing the file before the
                        // library is called.
                        readerArquivo.Close();
                    }

                    // Fields are separated by '|', and index 0 holds whatever comes before the
                    // first '|'. For example, "|1|f|v|c|d|h|o|p|" gives type "1", function "f",
                    // amount "v", coupon "c", date "d", time "h", operator "o" and parameters "p"
                    // at index 8.
                    string[] InformacoesIniciaVenda = conteudoarquivo.Split('|');                   
                    // The type is compared as an exact string. Any value other than "1" to "4",
                    // for example "5", calls nothing and reports the previous code and message.
                    string TipoTEF = InformacoesIniciaVenda[1];

                    // Types 1, 2 and 4 need at least nine fields (indexes 0–8). Fewer throws
                    // IndexOutOfRange, which is reported through the catch.
                    if(TipoTEF == "1" || TipoTEF == "2" || TipoTEF == "4")
                    {                      
                        // Indexes 2 to 8 map one-to-one onto the arguments of
                        // IniciaFuncaoSiTefInterativo. Everything except the function code is
                        // passed as the raw text from the file.
                        string CodigoFuncao = InformacoesIniciaVenda[2];
                        string ValorCompra = InformacoesIniciaVenda[3];
                        string NumeroCuponFiscal = InformacoesIniciaVenda[4];
                        string DataFiscal = InformacoesIniciaVenda[5];
                        string HorarioFiscal = InformacoesIniciaVenda[6];
                        string OperadorFiscal = InformacoesIniciaVenda[7];
                        string ParametrosAdicionais = InformacoesIniciaVenda[8];

                        //executa a DLL que inicia a transação (venda e Cancelamento)
                        int CodigoFuncaoInt = Convert.ToInt32(CodigoFuncao);

                        // The Convert.ToInt32 call above throws FormatException for a non-numeric
                        // or empty function code, and OverflowException for an out-of-range one.
                        // In either case the library is not called and the catch reports the
                        // error.
                        iRetorno = Sitef.IniciaFuncaoSiTefInterativo(CodigoFuncaoInt, ValorCompra, NumeroCuponFiscal, DataFiscal, HorarioFiscal, OperadorFiscal, ParametrosAdicionais);
                        await Task.Delay(300);
                        // The start result is mapped with the same MsgRetorno table that
                        // ContinuaTransacaoTEF uses after its loop.
                        sMensagem = MsgRetorno.RetornosIniciaTransacaoTEF(iRetorno);
                    } else if(TipoTEF == "3")
                    {
                        // Finalisation reads indexes 2, 4, 5, 6 and 8 and skips 3 and 7. The line
                        // therefore still needs nine fields, or index 8 throws.
                        string ResultadoTrans = InformacoesIniciaVenda[2];
                        string CupomFiscal03 = InformacoesIniciaVenda[4];
                        string DataFiscal03 = InformacoesIniciaVenda[5];
                        string HorarioFiscal03 = InformacoesIniciaVenda[6];
                        string Param_Adic_03 = InformacoesIniciaVenda[8];

                        //executa a DLL que inicia a transação (finalizar)
                        short Confirma03 = Convert.ToInt16(ResultadoTrans);

                        // Field 2 is converted with Convert.ToInt16 before this call. A
                        // non-numeric value, or one outside the short range, throws before the
                        // library is reached.
                        iRetorno = Sitef.FinalizaFuncaoSiTefInterativo(Confirma03, CupomFiscal03, DataFiscal03, HorarioFiscal03, Param_Adic_03);
                        await Task.Delay(300);
                        // This message is a fixed text rather than a lookup, so only the code
                        // field tells the caller how the finalisation went.
                        sMensagem = "RETORNO FINALIZACAO";
                    }
                }
                // Built for both branches, and also when the type matched neither branch. In that
                // last case the values are left over from earlier calls.
                sRetorno = "|" + iRetorno + "|" + sMensagem + "|";
            }
            catch (Exception ex) //exceção
            {
                // Any failure while reading, splitting, converting or calling puts the exception
                // text in the message field, next to the last iRetorno value.
                sRetorno = "|" + iRetorno + "|" + ex.Message + "|";
            }
            // Returns the already-built string. Task.FromResult adds no asynchronous work.
            return await Task.FromResult(sRetorno);
        }

        /// <summary>
        /// Runs the step-by-step exchange after a transaction starts. Each pass hands the library
        /// the answer buffer and a Continua value, then acts on the command that comes back. It
        /// reads and writes NorleNix controls directly, so it must start on the thread that owns
        /// them; its awaits then resume on that thread under the Windows Forms synchronization
        /// context.
        /// </summary>
        public static async Task<string> ContinuaTransacaoTEF()
        {
            try
            {
                DadosTEF dadostefcontinua = new DadosTEF();
                // With tipo other than "4" the whole loop is skipped, and only the final message
                // lookup runs, using the existing iRetorno.
                string tiposocketcontinua = dadostefcontinua.Ler("tef", "tipo");

                if (tiposocketcontinua == "4")
                {
                    // Shared buffer for the library call: the answer goes in and the returned data
                    // comes out. Every rebuild pads it with '\0' to exactly 20000 bytes, so
                    // Resposta.Length passed to the library stays 20000.
                    byte[] Resposta = new byte[20000];
                    // Value sent on the next library call and then reset to 0. It is 0 for a
                    // normal step, -1 after an EncerraOperacao signal and 1 after a
                    // RetornaOperacao signal.
                    int Continua = 0;
                    // When true, the current pass calls the library. Commands 20, 30, 41, and 34
                    // with TipoCampo 146, set it false. Only an entry in DadosOperacao,
                    // EncerraOperacao or RetornaOperacao sets it true again.
                    bool continuafluxo = true;
                    bool interromper = false;
                    // Set by commands 30 and 41 when the prompt text asks for the supervisor code.
                    // It sends the next DadosOperacao entry through the supervisor comparison
                    // instead of passing it straight to the library.
                    bool checksupervisor = false;
                    // Stays empty until a QR image has been drawn in this call. Commands 50 and 52
                    // draw only while it is empty, so the image is generated at most once per
                    // call.
                    string exibeqrcode = "";


                    //Pega os diretorios onde se localizam os arquivos de saída 
                    string ArqRetComprovCli = GetDiretorios.getResp() + "\\Comprov_cli.txt";
                    string ArqRetComprovEst = GetDiretorios.getResp() + "\\Comprov_est.txt";
                    string ArqRetIntPos = GetDiretorios.getResp() + "\\IntPos.dat";

                    //Exclui os arquivos caso estejam presente no diretorio SALDA
                    if (File.Exists(ArqRetIntPos))
                    {
                        // Both branches leave an empty IntPos.dat in the response directory. The
                        // lines that command 0 appends therefore start from a blank file on every
                        // call of this method.
                        File.Delete(ArqRetIntPos);
                        StreamWriter arquivointpos = new StreamWriter(ArqRetIntPos);
                        arquivointpos.Close();
                    }
                    else
                    {
                        StreamWriter arquivointpos = new StreamWriter(ArqRetIntPos);
                        arquivointpos.Close();
                    }

                    // The only ways out are the break on a return code other than 10000, or an
                    // exception caught below. While waiting for the operator, each pass does
                    // nothing but poll the controls.
                    while (true) //executa até cachorro mudar de lado
                    {
                        // While it waits for the operator, the loop gives the form's thread back
                        // so that the keys reach it.
                        if (continuafluxo == false) await Task.Delay(100);

                        // Entry sources are checked in this order: DadosOperacao, then
                        // EncerraOperacao, then RetornaOperacao. One of them is consumed per pass,
                        // and the others stay set for a later pass.
                        if (!string.IsNullOrEmpty(NorleNix.DadosOperacao.Text)) //Copia a resposta do usuário
                        {
                            // While a supervisor prompt is open, a typed entry is compared with
                            // the stored code instead of being sent as is.
                            if (checksupervisor == true)
                            {
                                // Only the exact supervisor code of tef.xml (senha_supervisor) is
                                // accepted. Anything else keeps the prompt masked and waits for
                                // another entry.
                                if (NorleNix.DadosOperacao.Text == dadostefcontinua.Ler("tef", "senha_supervisor"))
                                {
                                    // On a match the exchange resumes and the '*' mask is removed,
                                    // so later prompts show plain text again.
                                    continuafluxo = true;
                                    checksupervisor = false;
                                    NorleNix.ComandoOperador.PasswordChar = '\0';

                                    // The entry is trimmed before it is sent, so surrounding
                                    // spaces typed by the operator never reach the library.
                                    string xsupervisor = NorleNix.DadosOperacao.Text.Trim();
                                    NorleNix.ComandoOperador.Text = "";
                                    // Both input controls are cleared before the buffer is
                                    // rebuilt, so the same entry is not consumed on the next pass.
                                    // The text is then ASCII-encoded and padded with '\0'. For
                                    // example, "1234" becomes four bytes followed by 19996 zero
                                    // bytes. An entry longer than 20000 characters makes the
                                    // padding count negative and throws.
                                    NorleNix.DadosOperacao.Text = "";

                                    //converter em ASCI e preencher com Nulo caso menor que o mim
                                    Resposta = System.Text.Encoding.ASCII.GetBytes(xsupervisor + new string('\0', 20000 - xsupervisor.Length));
                                } else
                                {
                                    // A wrong code keeps the mask and the supervisor flag, and
                                    // continuafluxo stays false, so the library is not called
                                    // until a matching entry is made.
                                    NorleNix.MensagemOperador.Text = "Senha Supervisor Incorreta";
                                    NorleNix.ComandoOperador.PasswordChar = '*';
                                    checksupervisor = true;
                                }
                            }
                            else
                            {
                                // A normal entry resumes the exchange at once. It is sent on the
                                // library call of this same pass.
                                continuafluxo = true;
                                string respusuario = NorleNix.DadosOperacao.Text.Trim();
                                NorleNix.ComandoOperador.Text = "";
                                // The controls are cleared first, then the trimmed text is
                                // ASCII-encoded and padded to 20000 bytes. Characters outside
                                // ASCII are encoded as '?' by Encoding.ASCII.
                                NorleNix.DadosOperacao.Text = "";

                                //converter em ASCI e preencher com Nulo caso menor que o mim
                                Resposta = System.Text.Encoding.ASCII.GetBytes(respusuario + new string('\0', 20000 - respusuario.Length));
                            }
                        }
                        else if (!string.IsNullOrEmpty(NorleNix.EncerraOperacao.Text))
                        {
                            // The stop signal is sent as Continua -1 on this pass's library call.
                            // The control is cleared so that the signal fires only once.
                            continuafluxo = true;
                            NorleNix.EncerraOperacao.Text = "";
                            Continua = -1;
                        }
                        else if (!string.IsNullOrEmpty(NorleNix.RetornaOperacao.Text))
                        {
                            // The back signal is sent as Continua 1 on this pass's library call
                            // and then cleared.
                            continuafluxo = true;
                            NorleNix.RetornaOperacao.Text = "";
                            Continua = 1;
                        }

                        // Skipped while waiting for operator input. Once continuafluxo is true,
                        // every pass calls the library without any pause.
                        if (continuafluxo == true)
                        {

                            long TipoCampo;
                            short TamMaximo;
                            int Comando;
                            short TamMinimo;

                            // Comando is the command the library wants carried out next, and
                            // TipoCampo identifies which data field the buffer holds. TamMaximo is
                            // the input length limit used by command 30.
                            iRetorno = Sitef.ContinuaFuncaoSiTefInterativo(out Comando, out TipoCampo, out TamMinimo, out TamMaximo, Resposta, Resposta.Length, Continua);
                            // Reset straight after the call, so a -1 or 1 signal applies to
                            // exactly one step.
                            Continua = 0; //Zera a variavel Continua
                            // The buffer now holds the library's output. Decoding it as UTF-8,
                            // removing every '\0' and trimming leaves only the text. For example,
                            // "ABC" followed by zero bytes becomes "ABC".
                            var conteudoarquivoret = System.Text.Encoding.UTF8.GetString(Resposta);
                            conteudoarquivoret = conteudoarquivoret.Replace("\0", "").Trim();

                            string respostaSitef = "";
                            bool voltar = false;
                            bool digitado = true;

                            // Any code other than 10000 ends the exchange. That code becomes the
                            // method's result through the message lookup after the loop.
                            if (iRetorno != 10000) //Se terminou a venda muda o valor de retorno e sai do laço do while
                            {
                                break;
                            }
                            else
                            {
                                switch (Comando) //Avalia parampetro da fase da venda
                                {
                                    // Command 0 returns one data field, and TipoCampo selects how
                                    // it is stored. Most fields are appended to the response
                                    // IntPos.dat as "NNN-000 = value" lines, some with a looked-up
                                    // name on an "NNN-001" line. 121 and 122 overwrite the receipt
                                    // files instead, and any TipoCampo not listed here stores
                                    // nothing.
                                    case 0: //Final da venda - sai do Loop
                                        await Task.Delay(30);

                                        if (TipoCampo == 100)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                //Completa com '0' caso a string esteja incompleta
                                                string modalidade = conteudoarquivoret.PadRight(4, '0');
                                               
                                                // modalidade is padded to at least four characters
                                                // with '0'. Its first two characters pick the group
                                                // and the next two the subgroup. For example, "31"
                                                // becomes "3100", giving group key "31" and subgroup
                                                // key "00". Each name line is written only when its
                                                // lookup returns non-null.
                                                GrupoPagamento.ModalidadePagamentoGrupoConst grupo = GrupoPagamento.ModalidadePagamentoGrupo.RetornarModalidadePagamentoGrupo(modalidade.Substring(0, 2));
                                                if (grupo != null)
                                                {
                                                    outputFile3.WriteLine("005-000 = " + grupo.Nome);
                                                }

                                                SubgrupoPagamento.ModalidadePagamentoSubGrupoConst subgrupo = SubgrupoPagamento.ModalidadePagamentoSubGrupo.RetornarModalidadePagamentoSubGrupo(modalidade.Substring(2, 2));
                                                if (subgrupo != null)
                                                {
                                                    outputFile3.WriteLine("005-001 = " + subgrupo.Nome);
                                                }
                                                // Each field opens, appends and closes the file on
                                                // its own, so lines appear in the order the library
                                                // returns the fields.
                                                outputFile3.Close();

                                            }
                                        }
                                        else if (TipoCampo == 105)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);

                                                // Reorders the first eight characters so that
                                                // positions 6–7 come first, then 4–5, then 0–3. For
                                                // example, "ABCDEFGH" becomes "GHEFABCD". Text
                                                // shorter than eight characters throws here, and the
                                                // outer catch ends the exchange.
                                                string data = conteudoarquivoret.Substring(6, 2) + conteudoarquivoret.Substring(4, 2) + conteudoarquivoret.Substring(0, 4);
                                                if (data != null)
                                                {
                                                    outputFile3.WriteLine("006-000 = " + data);
                                                }

                                                // Everything from index 8 onward is written as
                                                // 006-001. Text of exactly eight characters gives an
                                                // empty value after the " = ".
                                                string hora = conteudoarquivoret.Substring(8);
                                                if (hora != null)
                                                {
                                                    outputFile3.WriteLine("006-001 = " + hora);
                                                }
                                                outputFile3.Close();
                                            }
                                        }
                                        else if (TipoCampo == 106)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                outputFile3.WriteLine("007-000 = " + conteudoarquivoret);

                                                // Convert.ToInt32 runs after the raw 007-000 line
                                                // has been written. A non-numeric or empty value
                                                // throws FormatException, ends the loop through the
                                                // outer catch and leaves no 007-001 line.
                                                BandeirasPadrao.BandeiraPadraoConst bandeira = BandeirasPadrao.BandeiraPadrao.RetornarBandeiraPadrao(Convert.ToInt32(conteudoarquivoret));
                                                if (bandeira != null)
                                                {
                                                    outputFile3.WriteLine("007-001 = " + bandeira.NomeTipoCodigo);
                                                }
                                                outputFile3.Close();
                                            }
                                        }
                                        else if (TipoCampo == 107)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                // Fields that need no lookup are copied as they are,
                                                // each TipoCampo with its own fixed prefix, as here
                                                // with 008-000.
                                                outputFile3.WriteLine("008-000 = " + conteudoarquivoret);
                                                outputFile3.Close();
                                            }
                                        }
                                        else if (TipoCampo == 108)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                outputFile3.WriteLine("009-000 = " + conteudoarquivoret);
                                                outputFile3.Close();
                                            }
                                        }
                                        else if (TipoCampo == 111)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                outputFile3.WriteLine("010-000 = " + conteudoarquivoret);
                                                outputFile3.Close();
                                            }
                                        }
                                        else if (TipoCampo == 121)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                // new StreamWriter replaces Comprov_cli.txt rather
                                                // than appending to it, so only the most recent 121
                                                // text of this call is kept.
                                                StreamWriter outputFile2 = new StreamWriter(ArqRetComprovCli);
                                                outputFile2.WriteLine(conteudoarquivoret);
                                                outputFile2.Close();
                                            }
                                        }
                                        else if (TipoCampo == 122)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                // Comprov_est.txt is overwritten the same way for
                                                // TipoCampo 122.
                                                StreamWriter outputFile2 = new StreamWriter(ArqRetComprovEst);
                                                outputFile2.WriteLine(conteudoarquivoret);
                                                outputFile2.Close();
                                            }
                                        }
                                        else if (TipoCampo == 123)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                // The receipt-type lookup uses the text as is. The
                                                // 011-000 line is written only when the lookup finds
                                                // an entry; otherwise nothing is stored for this
                                                // field.
                                                TipoComprovante.ComprovanteTipoConst tipocomp = TipoComprovante.ComprovanteTipo.RetornarComprovanteTipo(conteudoarquivoret);
                                                if (tipocomp != null)
                                                {
                                                    StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                    outputFile3.WriteLine("011-000 = " + tipocomp.CodigoNome);
                                                    outputFile3.Close();
                                                }
                                            }
                                        }
                                        else if (TipoCampo == 131)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                // Only a known authoriser name is written, as
                                                // 012-000. The raw text itself is not stored.
                                                RedeAutorizador.RedeAutorizadoraConst autorizadora = RedeAutorizador.RedeAutorizadora.RetornarAutorizadora(conteudoarquivoret);
                                                if (autorizadora != null)
                                                {
                                                    StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                    outputFile3.WriteLine("012-000 = " + autorizadora.Nome);
                                                    outputFile3.Close();
                                                }
                                            }
                                        }
                                        else if (TipoCampo == 132)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                outputFile3.WriteLine("013-000 = " + conteudoarquivoret);

                                                // Same pattern as 106 with prefixes 013. The raw
                                                // value is written before the numeric conversion
                                                // that can throw.
                                                BandeirasPadrao.BandeiraPadraoConst bandeira = BandeirasPadrao.BandeiraPadrao.RetornarBandeiraPadrao(Convert.ToInt32(conteudoarquivoret));
                                                if (bandeira != null)
                                                {
                                                    outputFile3.WriteLine("013-001 = " + bandeira.NomeTipoCodigo);
                                                }
                                                outputFile3.Close();
                                            }
                                        }
                                        else if (TipoCampo == 133)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                outputFile3.WriteLine("014-000 = " + conteudoarquivoret);
                                                outputFile3.Close();
                                            }
                                        }
                                        else if (TipoCampo == 134)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                outputFile3.WriteLine("015-000 = " + conteudoarquivoret);
                                                outputFile3.Close();
                                            }
                                        }
                                        else if (TipoCampo == 156)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                outputFile3.WriteLine("016-000 = " + conteudoarquivoret);
                                                outputFile3.Close();
                                            }
                                        }
                                        else if (TipoCampo == 158)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                outputFile3.WriteLine("017-000 = " + conteudoarquivoret);
                                                outputFile3.Close();
                                            }
                                        }
                                        else if (TipoCampo == 545)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                // Convert.ToInt32 runs before the file is opened, so
                                                // non-numeric text throws without writing anything.
                                                // A numeric code with no match also writes nothing.
                                                CarteiraDigitalTipoPagto.CarteiraDigitalTipoPagamentoConst carteira3 = CarteiraDigitalTipoPagto.CarteiraDigitalTipoPagamento.RetornarTipoPagamento(Convert.ToInt32(conteudoarquivoret));
                                                if (carteira3 != null)
                                                {
                                                    StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                    outputFile3.WriteLine("018-000 = " + carteira3.CodigoNome);
                                                    outputFile3.Close();
                                                }
                                            }
                                        }
                                        else if (TipoCampo == 546)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                // Voucher types follow the same rule as 545: the
                                                // value is converted first, and 019-000 is written
                                                // only for a known code.
                                                CarteiraDigitalVoucher.CarteiraDigitalTipoVoucherConst carteiravoucher = CarteiraDigitalVoucher.CarteiraDigitalTipoVoucher.RetornarTipoVoucher(Convert.ToInt32(conteudoarquivoret));
                                                if (carteiravoucher != null)
                                                {
                                                    StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                    outputFile3.WriteLine("019-000 = " + carteiravoucher.CodigoNome);
                                                    outputFile3.Close();
                                                }
                                            }
                                        }
                                        else if (TipoCampo == 590)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                outputFile3.WriteLine("020-000 = " + conteudoarquivoret);
                                                outputFile3.Close();
                                            }
                                        }
                                        else if (TipoCampo == 591)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                outputFile3.WriteLine("021-000 = " + conteudoarquivoret);
                                                outputFile3.Close();
                                            }
                                        }
                                        else if (TipoCampo == 800)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                outputFile3.WriteLine("022-000 = " + conteudoarquivoret);
                                                outputFile3.Close();
                                            }
                                        }
                                        else if (TipoCampo == 950)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                outputFile3.WriteLine("023-000 = " + conteudoarquivoret);
                                                outputFile3.Close();
                                            }
                                        }
                                        else if (TipoCampo == 951)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                outputFile3.WriteLine("024-000 = " + conteudoarquivoret);
                                                outputFile3.Close();
                                            }
                                        }
                                        else if (TipoCampo == 952)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                outputFile3.WriteLine("025-000 = " + conteudoarquivoret);
                                                outputFile3.Close();
                                            }
                                        }
                                        else if (TipoCampo == 953)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                outputFile3.WriteLine("026-000 = " + conteudoarquivoret);
                                                outputFile3.Close();
                                            }
                                        }
                                        else if (TipoCampo == 2021)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                outputFile3.WriteLine("027-000 = " + conteudoarquivoret);
                                                outputFile3.Close();
                                            }
                                        }
                                        else if (TipoCampo == 2022)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                outputFile3.WriteLine("028-000 = " + conteudoarquivoret);
                                                outputFile3.Close();
                                            }
                                        }
                                        else if (TipoCampo == 2023)
                                        {
                                            if (conteudoarquivoret != null)
                                            {
                                                StreamWriter outputFile3 = File.AppendText(ArqRetIntPos);
                                                outputFile3.WriteLine("029-000 = " + conteudoarquivoret);
                                                outputFile3.Close();
                                            }
                                        }

                                        // Command 0 never waits for input. continuafluxo stays
                                        // true, so the next pass asks the library for the next
                                        // step immediately.
                                        break;
                                    // Display commands like this one show the text in
                                    // MensagemOperador, clear the menu, record the command number
                                    // in CampoDLL and leave continuafluxo true. The next call then
                                    // goes out with a zeroed answer, unless an entry arrives
                                    // first.
                                    case 1: //mensagem ao cliente display do PPC
                                        // Display commands are paced by these awaited 300 ms
                                        // pauses. During each pause the form can repaint and
                                        // accept input before the next library call.
                                        await Task.Delay(300);
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            NorleNix.MensagemOperador.Text = conteudoarquivoret.Trim();
                                            NorleNix.MenuOperador.Text = "";
                                        }
                                        // CampoDLL holds the last command number shown. An empty
                                        // returned text leaves the previous message on screen but
                                        // still updates this field.
                                        NorleNix.CampoDLL.Text = "1";
                                        break;

                                    case 2: //Tela de troco (NCN)
                                        await Task.Delay(300);
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            NorleNix.MensagemOperador.Text = conteudoarquivoret.Trim();
                                            NorleNix.MenuOperador.Text = "";
                                        }

                                        NorleNix.CampoDLL.Text = "2";
                                        break;

                                    case 3: //Final Fluxo body da NCN / fechar Msg de troco (Caixa)
                                        await Task.Delay(300);
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            NorleNix.MensagemOperador.Text = conteudoarquivoret.Trim();
                                            NorleNix.MenuOperador.Text = "";
                                        }
                                        NorleNix.CampoDLL.Text = "3";
                                        break;

                                    // Command 4 neither pauses nor touches MenuOperador; only the
                                    // message and CampoDLL change.
                                    case 4:
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            NorleNix.MensagemOperador.Text = conteudoarquivoret.Trim();
                                        }
                                        NorleNix.CampoDLL.Text = "4";
                                        break;

                                    case 11: //comprovante reduzido
                                        await Task.Delay(300);
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            NorleNix.MensagemOperador.Text = "";
                                            NorleNix.MensagemOperador.Text = conteudoarquivoret.Trim();
                                            NorleNix.MenuOperador.Text = "";
                                        }
                                        NorleNix.CampoDLL.Text = "11";
                                        break;

                                    // Command 12 shows the text and clears the menu, but does not
                                    // write CampoDLL, so it keeps the previous command's value.
                                    case 12: //Comprovante Nao fiscal Completo 
                                        await Task.Delay(300);
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            NorleNix.MensagemOperador.Text = "";
                                            NorleNix.MensagemOperador.Text = conteudoarquivoret.Trim();
                                            NorleNix.MenuOperador.Text = "";
                                        }
                                        break;

                                    case 13: //comprovante de Rede aguarda acao do operador
                                        await Task.Delay(300);
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            NorleNix.MensagemOperador.Text = "";
                                            NorleNix.MensagemOperador.Text = conteudoarquivoret.Trim();
                                            NorleNix.MenuOperador.Text = "";
                                        }
                                        NorleNix.CampoDLL.Text = "12";
                                        break;

                                    case 14: //Exibicao das telas intermediarias do SITEF (Avisos do PP)
                                        await Task.Delay(300);
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            NorleNix.MensagemOperador.Text = conteudoarquivoret.Trim();
                                            NorleNix.MenuOperador.Text = "";
                                        }
                                        NorleNix.CampoDLL.Text = "14";
                                        break;

                                    // Command 15 skips the 300 ms pause but otherwise behaves like
                                    // the other display commands.
                                    case 15:
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            NorleNix.MensagemOperador.Text = conteudoarquivoret.Trim();
                                            NorleNix.MenuOperador.Text = "";
                                        }
                                        NorleNix.CampoDLL.Text = "15";
                                        break;

                                    case 16: // Mensagem ao cliente gerenciador pinpad
                                        await Task.Delay(300);
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            NorleNix.MensagemOperador.Text = conteudoarquivoret.Trim();
                                            NorleNix.MenuOperador.Text = "";
                                        }
                                        NorleNix.CampoDLL.Text = "16";
                                        break;

                                    // Command 20 waits for the operator: continuafluxo false stops
                                    // library calls until an entry arrives. The menu is the fixed
                                    // pair "0:SIM" and "1:NAO", one per line. It is written only
                                    // while MenuOperador is empty, so a menu already on screen is
                                    // not replaced.
                                    case 20: // Tela com Menu de Opcoes (pagamentos pre definidos)
                                        await Task.Delay(300);
                                        respostaSitef = "";
                                        continuafluxo = false;
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            NorleNix.MensagemOperador.Text = conteudoarquivoret.Trim();
                                            string menupersonalizado = "0:SIM;1:NAO;".Replace(";", "\n");

                                            if (NorleNix.MenuOperador.Text == "")
                                            {
                                                NorleNix.MenuOperador.Text = menupersonalizado;
                                            }
                                        }
                                        NorleNix.CampoDLL.Text = "20";
                                        break;

                                    // Command 21 builds its menu from the returned text, with each
                                    // ';' turned into a line break. For example, "1:A;2:B;" shows
                                    // "1:A" and "2:B" on separate lines. It does not wait for
                                    // input.
                                    case 21:
                                        await Task.Delay(300);
                                        respostaSitef = "";
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            string menupersonalizado = conteudoarquivoret.Replace(";", "\n");

                                            if (NorleNix.MenuOperador.Text == "")
                                            {
                                                NorleNix.MenuOperador.Text = menupersonalizado;
                                            }
                                        }
                                        // An answer already typed in ComandoOperador becomes
                                        // respostaSitef and goes into the buffer for the next
                                        // call, and the menu is cleared. Without one, the next
                                        // call carries a zeroed answer.
                                        if (!string.IsNullOrEmpty(NorleNix.ComandoOperador.Text))
                                        {
                                            respostaSitef = NorleNix.ComandoOperador.Text.Trim();
                                            NorleNix.ComandoOperador.Text = "";
                                            NorleNix.MenuOperador.Text = "";
                                        }
                                        NorleNix.CampoDLL.Text = "21";
                                        break;

                                    // Commands 22, 23, 29, 31, 35 and 42 follow the same display
                                    // pattern: pause, show the text, clear the menu and record the
                                    // number in CampoDLL.
                                    case 22: // Mensagem ao cliente gerenciador pinpad (remocao de msg ja exibida) 
                                        await Task.Delay(300);
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            NorleNix.MensagemOperador.Text = conteudoarquivoret.Trim();
                                            NorleNix.MenuOperador.Text = "";
                                        }
                                        NorleNix.CampoDLL.Text = "22";
                                        break;

                                    case 23: //Pergunta ao Operador se pode excluir a Mensagem da tela
                                        await Task.Delay(300);
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            NorleNix.MensagemOperador.Text = conteudoarquivoret.Trim();
                                            NorleNix.MenuOperador.Text = "";
                                        }
                                        NorleNix.CampoDLL.Text = "23";
                                        break;

                                    case 29: // Mensagem inicial de tela do PPC
                                        await Task.Delay(300);
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            NorleNix.MensagemOperador.Text = conteudoarquivoret.Trim();
                                            NorleNix.MenuOperador.Text = "";
                                        }
                                        NorleNix.CampoDLL.Text = "29";
                                        break;

                                    // Command 30 is a data prompt. It limits ComandoOperador to
                                    // TamMaximo characters, clears the menu and waits. If the text
                                    // contains "codigo do supervisor" (an exact, case-sensitive
                                    // match), the field is masked with '*' and the next entry goes
                                    // through the supervisor check.
                                    case 30:
                                        await Task.Delay(300);
                                        NorleNix.MenuOperador.Text = "";
                                        NorleNix.ComandoOperador.MaxLength = TamMaximo;
                                        continuafluxo = false;
                                        respostaSitef = "";
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            NorleNix.MensagemOperador.Text = conteudoarquivoret.Trim();
                                            if (conteudoarquivoret.Contains("codigo do supervisor"))
                                            {
                                                NorleNix.ComandoOperador.PasswordChar = '*';
                                                checksupervisor = true;
                                            }
                                        }
                                        NorleNix.CampoDLL.Text = "30";
                                        break;

                                    case 31:
                                        await Task.Delay(300);
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            NorleNix.MensagemOperador.Text = conteudoarquivoret.Trim();
                                            NorleNix.MenuOperador.Text = "";
                                        }
                                        NorleNix.CampoDLL.Text = "31";
                                        break;

                                    // Command 34 waits for operator input only when TipoCampo is
                                    // 146. With any other TipoCampo it shows the text and moves
                                    // on.
                                    case 34:
                                        await Task.Delay(300);
                                        respostaSitef = "";
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            NorleNix.MensagemOperador.Text = conteudoarquivoret.Trim();
                                            NorleNix.MenuOperador.Text = "";
                                        }
                                        if (TipoCampo == 146)
                                        {
                                            continuafluxo = false;
                                        }
                                        NorleNix.CampoDLL.Text = "34";
                                        break;

                                    case 35:
                                        await Task.Delay(300);
                                        respostaSitef = "";
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            NorleNix.MensagemOperador.Text = conteudoarquivoret.Trim();
                                            NorleNix.MenuOperador.Text = "";
                                        }
                                        NorleNix.CampoDLL.Text = "35";
                                        break;

                                    // Command 41 uses the same supervisor-prompt detection as
                                    // command 30, but leaves ComandoOperador's MaxLength
                                    // unchanged.
                                    case 41: //Informar senha do supervisor (sinaliza que a operacao esta ALTA)
                                        await Task.Delay(300);
                                        continuafluxo = false;
                                        respostaSitef = "";
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            NorleNix.MensagemOperador.Text = conteudoarquivoret.Trim();
                                            NorleNix.MenuOperador.Text = "";
                                            if (conteudoarquivoret.Contains("codigo do supervisor"))
                                            {
                                                NorleNix.ComandoOperador.PasswordChar = '*';
                                                checksupervisor = true;
                                            }
                                        }
                                        NorleNix.CampoDLL.Text = "41";
                                        break;

                                    case 42: //mensagem ao cliente dis do PPC
                                        await Task.Delay(300);
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            NorleNix.MensagemOperador.Text = conteudoarquivoret.Trim();
                                            NorleNix.MenuOperador.Text = "";
                                        }
                                        NorleNix.CampoDLL.Text = "42";
                                        break;


                                    // Command 50 makes PictureQrcode visible and has
                                    // GeraQRCode.QrcodeImage draw the returned text. Once
                                    // exibeqrcode is "1", later QR commands in this call only
                                    // update the message.
                                    case 50: // qrcode (imprimir)
                                        await Task.Delay(300);
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            NorleNix.MensagemOperador.Text = conteudoarquivoret.Trim();
                                            NorleNix.MenuOperador.Text = "";
                                        }

                                        if (string.IsNullOrEmpty(exibeqrcode))
                                        {
                                            NorleNix.PictureQrcode.Visible = true;
                                            GeraQRCode.QrcodeImage(conteudoarquivoret);
                                            exibeqrcode = "1";
                                        }

                                        NorleNix.CampoDLL.Text = "50";
                                        break;


                                    // The image is hidden and released only when the returned text
                                    // is non-empty. An empty text leaves a QR image on screen.
                                    case 51: // exclui a imagem do QR Code
                                        await Task.Delay(300);
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            NorleNix.MensagemOperador.Text = conteudoarquivoret.Trim();
                                            NorleNix.PictureQrcode.Visible = false;
                                            NorleNix.PictureQrcode.Image = null;
                                            NorleNix.MenuOperador.Text = "";
                                        }

                                        NorleNix.CampoDLL.Text = "51";
                                        break;

                                    // Command 52 draws the QR code exactly like command 50 and
                                    // shares the same exibeqrcode guard.
                                    case 52: // qrcode
                                        await Task.Delay(300);
                                        if (!string.IsNullOrEmpty(conteudoarquivoret))
                                        {
                                            NorleNix.MensagemOperador.Text = conteudoarquivoret.Trim();
                                            NorleNix.MenuOperador.Text = "";
                                        }

                                        if (string.IsNullOrEmpty(exibeqrcode))
                                        {
                                            NorleNix.PictureQrcode.Visible = true;
                                            GeraQRCode.QrcodeImage(conteudoarquivoret);
                                            exibeqrcode = "1";
                                        }

                                        NorleNix.CampoDLL.Text = "52";
                                        break;

                                    //Não implementados inicialmente
                                    case 18:
                                        break;

                                    case 6:
                                        break;

                                        case 10:
                                        break;

                                    case 17:
                                        break;

                                    case 5:
                                        break;

                                    case 19:
                                        break;

                                    case 24:
                                        break;

                                    case 33:
                                        break;

                                    case 28:
                                        break;

                                    case 25:
                                        break;

                                    case 36:
                                        break;

                                    case 37:
                                        break;

                                    case 26:
                                        break;

                                    case 32:
                                        break;

                                    case 7:
                                        break;

                                    case 27:
                                        break;

                                    case 40:
                                        break;

                                    case 39:
                                        break;

                                    case 38:
                                        break;

                                    case 8:
                                        break;

                                    case 9:
                                        break;

                                    case 99:
                                        break;

                                    // Commands with no branch here, and those listed with only a
                                    // break, change nothing on screen. continuafluxo stays true,
                                    // so the exchange goes on with the next pass.
                                    default:
                                        break;
                                }

                                if (voltar == true)
                                {
                                    Continua = 1;
                                }
                                else if (digitado == false || interromper == true)
                                {
                                    Continua = -1;
                                }

                                // After every command the buffer is rebuilt from respostaSitef. It
                                // is empty except after command 21 with an entry in
                                // ComandoOperador. An operator entry in DadosOperacao before the
                                // next call replaces this buffer.
                                Resposta = System.Text.Encoding.ASCII.GetBytes(respostaSitef + new string('\0', 20000 - respostaSitef.Length));
                                // RetornaOperacao is cleared after each handled command. A back
                                // signal therefore counts only when it is present at the top of a
                                // pass.
                                NorleNix.RetornaOperacao.Text = "";
                            }
                        }
                    }
                }
                // The final code is mapped with the same table IniciaTransacaoTEF uses. When tipo
                // is not "4", the loop never runs and the previous iRetorno is mapped again.
                sMensagem = MsgRetorno.RetornosIniciaTransacaoTEF(iRetorno);
                sRetorno = "|" + iRetorno + "|" + sMensagem + "|";
            }
            catch (Exception ex) //exceção
            {
                // An exception anywhere in the loop, such as from a conversion, a Substring call
                // or file access, ends the exchange. The result pairs the last library code with
                // the exception text.
                sRetorno = "|" + iRetorno + "|" + ex.Message + "|";
            }
            // Returns the string built above. The awaited Task.FromResult is already complete.
            return await Task.FromResult(sRetorno);
        }
    }
}
