/*
 * Drives the NorleNix form end to end. Each test writes a request line into Req\, steers the
 * operator dialogue by invoking the form's private key handlers through reflection, and checks the
 * answer files in Resp\ and the text of the log files. All form work runs on one shared STA thread
 * whose message loop Tela starts once. ComForm marshals each test body onto that thread, and
 * Esperar pumps its loop while polling, so the form's timers and continuations keep running while
 * a test waits. The tests share folders, the current directory and the form's static controls, so
 * the assembly attribute keeps them from running in parallel.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using NorleNix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// NorleNix as the program puts it together: its form under the virtual display, request files
    /// in Req\, answers in Resp\, the TEF library stand-in from stubs/ next to the assembly.
    /// </summary>
    public class NorleNixTestes
    {
        /// <summary>
        /// The base folder of the test assembly. The parameter files are copied from its NorleNix
        /// subfolder.
        /// </summary>
        static readonly string Pasta = AppDomain.CurrentDomain.BaseDirectory;
        // Where MONO_IOMAP finds the code's C:\\CalsarexPDV\\Parameters\\*.xml.
        const string Parametros = "C:/CalsarexPDV/Parameters/";

        /// <summary>
        /// xUnit builds a new instance for every test, so this reset runs before each one.
        /// </summary>
        public NorleNixTestes()
        {
            // DadosPDV, DadosTEF and DadosLoja read their files from the current folder.
            Directory.SetCurrentDirectory(Pasta);
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Parametros);
            // Overwrite is true, so a tef.xml rewritten by an earlier test is replaced with the
            // shipped copy.
            foreach (string nome in new[] { "pdv.xml", "tef.xml", "loja.xml" })
                File.Copy(Path.Combine(Pasta, "NorleNix", nome), Parametros + nome, true);
            // Removing Req, Resp and Logs clears earlier requests, answers and logs. Without this,
            // IntPos.txt, ReqVazio and Log() could show another test's output.
            foreach (string pasta in new[] { GetDiretorios.getReq(), GetDiretorios.getResp(), GetDiretorios.getLogs() })
                Directory.Delete(pasta, true);
        }

        [Fact]
        public void InicioAbreOTefEscondidoOuMostraOErroDaConfiguracao()
        {
            // The first pass uses the shipped tef.xml, and the form stays hidden once the TEF
            // starts.
            ComForm(form =>
            {
                // The label is updated on the UI thread, so Esperar pumps messages until the text
                // appears.
                Esperar(() => global::NorleNix.NorleNix.MensagemOperador.Text == "TEF Iniciado com Sucesso", "TEF iniciado");
                Assert.False(form.Visible);
                Assert.Contains("|TEF IDENTIFICADO - SITEF|", Log());
            });

            // An empty ip attribute must make the next form show the numbered configuration error.
            // The next test's constructor restores the file.
            File.WriteAllText(Parametros + "tef.xml", "<parametros><tef tipo=\"4\" ip=\"\" cod_estab=\"00000000\" cod_term=\"000001\" /></parametros>");
            ComForm(form => Esperar(() => global::NorleNix.NorleNix.MensagemOperador.Text == "1 - Endereço IP inválido ou não resolvido", "erro do TEF"));
        }

        [Fact]
        public void VendaCreditoParceladaGravaIntPosEComprovantes()
        {
            ComForm(form =>
            {
                // The request line is pipe-delimited. The tests in this file put 1 in the first
                // field for sales and 9 for a type that must be rejected.
                Pedido("|1|0|10,00|123|20261213|101010|OPERADOR||");
                // The form shows itself and the menu only after its request timer has read the
                // file from Req\.
                Esperar(() => global::NorleNix.NorleNix.MenuOperador.Text.Contains("2:Cartao de Credito"), "menu");
                Assert.True(form.Visible);
                // '2' goes through KeyDown as Keys.D2, and then Enter goes through KeyPress.
                Digitar(form, "2");
                Esperar(() => global::NorleNix.NorleNix.MensagemOperador.Text.StartsWith("Digite o numero de parcelas"), "parcelas");
                // The instalments come from the numeric keypad.
                Chamar(form, "NorleNix_KeyDown", new KeyEventArgs(Keys.NumPad3));
                // Enter commits the instalment count typed on the numeric keypad. The receipt
                // check further down expects 3 instalments.
                Tecla(form, '\r');
                EsperarFim();
                // The form hides again once the transaction is finalised.
                Assert.False(form.Visible);
            });

            // Take(8) compares the first eight lines exactly and in order.
            string[] intpos = File.ReadAllLines(Resp("IntPos.txt"));
            Assert.Equal(new[]
            {
                "005-000 = Cartão de Crédito",
                "005-001 = Parcelado com financiamento pela administradora",
                "006-000 = 13122026",
                "006-001 = 101010",
                "011-000 = 00|COMPRAS",
                "012-000 = Redecard",
                "013-000 = 00001",
                "013-001 = Visa|C|00001",
            }, intpos.Take(8));
            // The file ends with the status code, its message and the 999-999 closing line.
            Assert.Equal(new[] { "000-000 = 0", "000-001 = SUCESSO NA EXECUCAO DA FUNCAO.", "999-999 = 0" }, intpos.Skip(intpos.Length - 3));
            Assert.Contains("VENDA CREDITO 3 PARCELAS", File.ReadAllText(Resp("Comprov_cli.txt")));
            Assert.StartsWith("VIA ESTABELECIMENTO", File.ReadAllText(Resp("Comprov_est.txt")));
        }

        [Fact]
        public void CancelamentoPedeSenhaDoSupervisorMascarada()
        {
            // The supervisor code is the one tef.xml sets.
            File.WriteAllText(Parametros + "tef.xml", File.ReadAllText(Parametros + "tef.xml").Replace("senha_supervisor=\"101\"", "senha_supervisor=\"2468\""));
            // The Replace changes the supervisor code from 101 to 2468 before the form reads
            // tef.xml.
            ComForm(form =>
            {
                // A type-2 request opens the supervisor prompt with the entry box masked.
                Pedido("|2|200|10,00|125|20261213|121212|OPERADOR||");
                Esperar(() => global::NorleNix.NorleNix.MensagemOperador.Text == "Digite o codigo do supervisor", "supervisor");
                Assert.Equal('*', global::NorleNix.NorleNix.ComandoOperador.PasswordChar);
                Digitar(form, "555");
                Esperar(() => global::NorleNix.NorleNix.MensagemOperador.Text == "Senha Supervisor Incorreta", "senha incorreta");
                Assert.Equal('*', global::NorleNix.NorleNix.ComandoOperador.PasswordChar);
                // 101 was the code before the Replace, so its rejection shows that the form checks
                // against tef.xml.
                Digitar(form, "101");
                // A rejected code leaves the message as it was, so nothing changes to wait for.
                // The test pumps messages for one second and then checks that the message and the
                // mask still hold.
                DateTime conferida = DateTime.Now.AddSeconds(1);
                Esperar(() => DateTime.Now > conferida, "a conferencia da senha");
                Assert.Equal("Senha Supervisor Incorreta", global::NorleNix.NorleNix.MensagemOperador.Text);
                Assert.Equal('*', global::NorleNix.NorleNix.ComandoOperador.PasswordChar);
                // The code now set in tef.xml lets the cancellation go on to the end.
                Digitar(form, "2468");
                EsperarFim();
            });

            Assert.Contains("000-000 = 0", File.ReadAllLines(Resp("IntPos.txt")));
            Assert.Contains("CANCELAMENTO", File.ReadAllText(Resp("Comprov_cli.txt")));
            // Neither typed code may be written to any log file.
            Assert.DoesNotContain("555", Log());
            Assert.DoesNotContain("2468", Log());
        }

        [Fact]
        public void GerencialEConfirmacao()
        {
            ComForm(form =>
            {
                // A type-4 request with a zero amount opens the managerial menu.
                Pedido("|4|110|0,00|126|20261213|131313|OPERADOR||");
                Esperar(() => global::NorleNix.NorleNix.MenuOperador.Text.Contains("1:Teste de Comunicacao"), "menu gerencial");
                Digitar(form, "1");
                EsperarFim();
                // Receipt type 04 is the same entry that TabelasDaBibliotecaTef looks up.
                Assert.Contains("011-000 = 04|GERENCIAL", File.ReadAllLines(Resp("IntPos.txt")));
                Assert.Contains("TESTE DE COMUNICACAO", File.ReadAllText(Resp("Comprov_cli.txt")));

                // The confirmation goes into a second file name in Req\, after the first answer
                // exists.
                Pedido("|3|1|0,00|126|20261213|131313|OPERADOR||", "confirma.ini");
                // Confirmation writes no answer that is checked here. Completion is known from the
                // log line together with Req\ being emptied.
                Esperar(() => Log().Contains("|RETORNO TRANSACAO TEF: 0 - RETORNO FINALIZACAO|") && ReqVazio(), "confirmacao");
            });
        }

        [Fact]
        public void CarteiraDigitalMostraERetiraOQrCode()
        {
            ComForm(form =>
            {
                // The QR payment follows the amount 25,50 and the 124 in this line, as the message
                // check below shows.
                Pedido("|1|0|25,50|124|20261213|111111|OPERADOR||");
                Esperar(() => global::NorleNix.NorleNix.MenuOperador.Text.Contains("3:Carteira Digital"), "menu");
                Digitar(form, "3");
                // Both Visible and a non-null Image are required, because the picture box may be
                // shown before its image is set.
                Esperar(() => global::NorleNix.NorleNix.PictureQrcode.Visible && global::NorleNix.NorleNix.PictureQrcode.Image != null, "QR code");
                Assert.Equal("PAGAMENTO CARTEIRA DIGITAL VALOR 25,50 CUPOM 124", global::NorleNix.NorleNix.MensagemOperador.Text);
                // The payment completes without operator input, and the form then clears the
                // picture.
                Esperar(() => global::NorleNix.NorleNix.MensagemOperador.Text == "Pagamento recebido pela carteira digital", "remocao do QR code");
                Assert.False(global::NorleNix.NorleNix.PictureQrcode.Visible);
                Assert.Null(global::NorleNix.NorleNix.PictureQrcode.Image);
                EsperarFim();
            });

            string[] intpos = File.ReadAllLines(Resp("IntPos.txt"));
            // The wallet payment's group and voucher type are written to IntPos.txt.
            Assert.Contains("018-000 = 01|Crédito", intpos);
            Assert.Contains("019-000 = 00|Não é voucher", intpos);
        }

        [Fact]
        public void EspacoVoltaEEscInterrompeAposConfirmar()
        {
            ComForm(form =>
            {
                Pedido("|1|0|10,00|127|20261213|141414|OPERADOR||");
                Esperar(() => global::NorleNix.NorleNix.MenuOperador.Text.Contains("2:Cartao de Credito"), "menu");
                Digitar(form, "2");
                Esperar(() => global::NorleNix.NorleNix.MensagemOperador.Text.StartsWith("Digite o numero de parcelas"), "parcelas");
                // Space at the instalment prompt returns to the menu, and the log records it.
                Tecla(form, ' ');
                Esperar(() => global::NorleNix.NorleNix.MenuOperador.Text.Contains("2:Cartao de Credito"), "menu de novo");
                Assert.Contains("|RETORNADO PELO OPERADOR|", Log());

                // ESC asks "Deseja encerrar operação ?"; the answer Yes interrupts the dialogue.
                var sim = new System.Windows.Forms.Timer { Interval = 200 };
                // Tick runs on the UI thread inside the modal loop that the ESC handler enters, so
                // it can answer the open dialog.
                sim.Tick += (s, e) =>
                {
                    // Any visible open form other than the test form is taken to be the
                    // confirmation box.
                    Form caixa = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible);
                    // The timer is stopped first so that the answer is given once. Setting
                    // DialogResult closes the modal form with Yes.
                    if (caixa != null) { sim.Stop(); caixa.DialogResult = DialogResult.Yes; }
                };
                // The timer starts before Tecla, because Tecla does not return until the dialog is
                // closed.
                sim.Start();
                Tecla(form, (char)27);
                sim.Dispose();
                EsperarFim();
            });

            // After an interruption the whole file is these three lines, with code -2.
            Assert.Equal(new[] { "000-000 = -2", "000-001 = OPERACAO CANCELADA PELO OPERADOR.", "999-999 = 0" },
                File.ReadAllLines(Resp("IntPos.txt")));
            Assert.Contains("|FINALIZADO PELO OPERADOR|", Log());
        }

        [Fact]
        public void TipoDesconhecidoEsvaziaReq()
        {
            ComForm(form =>
            {
                // The request must be removed from Req\ and leave no IntPos.txt behind.
                Pedido("|9|1|0,00|126|20261213|131313|OPERADOR||");
                Esperar(() => Log().Contains("|TRANSACAO NAO IDENTIFICADA|") && ReqVazio(), "pedido descartado");
            });
            Assert.False(File.Exists(Resp("IntPos.txt")));
        }

        [Fact]
        public void ArquiteturaDoSistemaNumProcessoDe32Bits()
        {
            try
            {
                // With only PROCESSOR_ARCHITECTURE set to x86, the result is 32.
                Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "x86");
                Assert.Equal(32, Arquitetura.GetOSArchitecture());
                // When PROCESSOR_ARCHITEW6432 is also set, it decides the answer: AMD64 gives 64
                // even though x86 is still set.
                Environment.SetEnvironmentVariable("PROCESSOR_ARCHITEW6432", "AMD64");
                Assert.Equal(64, Arquitetura.GetOSArchitecture());
            }
            finally
            {
                // Setting null removes the variable from this process, so later code does not see
                // the test's values.
                Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", null);
                Environment.SetEnvironmentVariable("PROCESSOR_ARCHITEW6432", null);
            }
        }

        [Fact]
        public void TabelasDaBibliotecaTef()
        {
            Assert.Equal("Cartão de Crédito", GrupoPagamento.ModalidadePagamentoGrupo.RetornarModalidadePagamentoGrupo("02").Nome);
            // Group "04" has no entry, while receipt type "04" exists in its own table.
            Assert.Null(GrupoPagamento.ModalidadePagamentoGrupo.RetornarModalidadePagamentoGrupo("04"));
            Assert.Equal("Crediário", SubgrupoPagamento.ModalidadePagamentoSubGrupo.RetornarModalidadePagamentoSubGrupo("05").Nome);
            Assert.Equal("Redecard", RedeAutorizador.RedeAutorizadora.RetornarAutorizadora("5").Nome);
            // "5" and "00005" find the same network entry.
            Assert.Equal("Redecard", RedeAutorizador.RedeAutorizadora.RetornarAutorizadora("00005").Nome);
            Assert.Null(RedeAutorizador.RedeAutorizadora.RetornarAutorizadora("99999"));
            Assert.Equal("Visa Electron|D|20002", BandeirasPadrao.BandeiraPadrao.RetornarBandeiraPadrao(20002).NomeTipoCodigo);
            // Numeric lookups return null for unknown codes, as 3 does here and in the wallet
            // payment table.
            Assert.Null(BandeirasPadrao.BandeiraPadrao.RetornarBandeiraPadrao(3));
            Assert.Equal("04|GERENCIAL", TipoComprovante.ComprovanteTipo.RetornarComprovanteTipo("04").CodigoNome);
            Assert.Equal("05|Frota", CarteiraDigitalTipoPagto.CarteiraDigitalTipoPagamento.RetornarTipoPagamento(5).CodigoNome);
            Assert.Null(CarteiraDigitalTipoPagto.CarteiraDigitalTipoPagamento.RetornarTipoPagamento(3));
            Assert.Equal("02|Refeição", CarteiraDigitalVoucher.CarteiraDigitalTipoVoucher.RetornarTipoVoucher(2).CodigoNome);
            Assert.Equal("Negada pelo autorizador", MsgRetorno.RetornosIniciaTransacaoTEF(5));
            Assert.Equal("Código da loja inválido", MsgRetorno.RetornosIniciaTEF(2));
        }

        /// <summary>
        /// One UI thread for every test, with its message loop, as under Application.Run: the
        /// form's timers and awaits come back to it.
        /// </summary>
        static readonly Lazy<Control> Tela = new Lazy<Control>(() =>
        {
            // Lazy creates the thread on the first ComForm, and every later test reuses it.
            Control tela = null;
            // Released once the control's handle exists, so that Invoke can marshal calls to the
            // thread.
            var pronta = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                // Set before the loop runs, so awaits inside the form resume on this thread.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                tela = new Control();
                // CreateControl makes the handle that Invoke needs.
                tela.CreateControl();
                pronta.Set();
                // Run with no form keeps the loop going until the process ends. IsBackground keeps
                // it from holding the process open.
                Application.Run();
            });
            thread.IsBackground = true;
            // The apartment state must be set before Start, and WinForms expects STA.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            pronta.WaitOne();
            return tela;
        });

        /// <summary>Runs the body on the UI thread with a new form shown.</summary>
        static void ComForm(Action<global::NorleNix.NorleNix> corpo)
        {
            // Invoke blocks until the delegate returns. Errors are stored and rethrown afterwards
            // on the test thread.
            Exception erro = null;
            Tela.Value.Invoke((Action)(() =>
            {
                // Each test gets a new form, and its static controls are reused by the checks.
                var form = new global::NorleNix.NorleNix();
                try
                {
                    form.Show();
                    corpo(form);
                }
                catch (Exception e) { erro = e; }
                // The request timer restarts itself after each pass: keep it stopped until no pass
                // is pending, so that this form takes no request of the next test.
                var timer = (System.Windows.Forms.Timer)form.GetType().GetField("TimerReq", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                // For one second the loop stops the timer and pumps messages every 20 ms, about 50
                // passes, so a pass queued late cannot restart it.
                for (DateTime fim = DateTime.Now.AddSeconds(1); DateTime.Now < fim; Thread.Sleep(20))
                {
                    timer.Stop();
                    Application.DoEvents();
                }
                // The form is disposed only after the timer stays stopped.
                form.Dispose();
            }));
            // ExceptionDispatchInfo rethrows the caught exception with its original stack trace.
            if (erro != null) ExceptionDispatchInfo.Capture(erro).Throw();
        }

        /// <summary>
        /// Runs on the UI thread. Each failed check pumps messages and sleeps 20 ms, and the
        /// default limit is 40 seconds.
        /// </summary>
        static void Esperar(Func<bool> condicao, string oque, int segundos = 40)
        {
            DateTime limite = DateTime.Now.AddSeconds(segundos);
            while (!condicao())
            {
                // On timeout the assertion fails, and its message carries the whole log.
                Assert.True(DateTime.Now < limite, "tempo esgotado esperando: " + oque + "\n" + Log());
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>The transaction is over when its answer is in Resp\ and Req\ is empty again.</summary>
        static void EsperarFim()
        {
            // All three conditions are required. Trailing whitespace is trimmed so that the final
            // log line can be matched with EndsWith.
            Esperar(() => File.Exists(Resp("IntPos.txt")) && ReqVazio() && Log().TrimEnd().EndsWith("|TRANSACAO FINALIZADA|"), "fim da transacao");
        }

        static string Resp(string arquivo)
        {
            return Path.Combine(GetDiretorios.getResp(), arquivo);
        }

        static bool ReqVazio()
        {
            // True when the request folder holds no file of any name.
            return !Directory.EnumerateFiles(GetDiretorios.getReq()).Any();
        }

        static void Pedido(string linha, string arquivo = "pedido.txt")
        {
            // A newline is appended after the line. The default name is pedido.txt.
            File.WriteAllText(Path.Combine(GetDiretorios.getReq(), arquivo), linha + "\n");
        }

        static string Log()
        {
            // Concatenates every log file in the order GetFiles returns them.
            return string.Concat(Directory.GetFiles(GetDiretorios.getLogs()).Select(File.ReadAllText));
        }

        /// <summary>Digits through the form's KeyDown, as the keyboard gives them, then Enter.</summary>
        static void Digitar(global::NorleNix.NorleNix form, string digitos)
        {
            // Each digit maps to its D key by offset: '7' gives Keys.D0 + 7, which is Keys.D7.
            // Only the characters 0 to 9 map to digit keys.
            foreach (char c in digitos)
                Chamar(form, "NorleNix_KeyDown", new KeyEventArgs(Keys.D0 + (c - '0')));
            // Enter is sent as '\r' through the KeyPress handler.
            Tecla(form, '\r');
        }

        static void Tecla(global::NorleNix.NorleNix form, char tecla)
        {
            Chamar(form, "TXTComandoOperador_KeyPress", new KeyPressEventArgs(tecla));
        }

        static void Chamar(object form, string metodo, EventArgs e)
        {
            // Invokes the named private instance handler with a null sender.
            form.GetType().GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, e });
        }
    }
}
