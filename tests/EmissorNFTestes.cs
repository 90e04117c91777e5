/*
 * Drives EmissorNF end to end over its HTTP API, with one replacement tax authority process that
 * xUnit creates once for the class and disposes after the last test. Each test starts its own
 * Emissor copy, sends commands shaped as |Comando|NFCe|base64 data|, and reads answers split on
 * '|': field 1 is OK: or ERRO:, 2 the code, 3 the message, and 5 the returned XML in base64. Tests
 * that need the program offline configure it before starting it. Files left for later sending are
 * checked under History/CNPJ/Contingencia/NFCe of the copy.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// EmissorNF's jobs through its API, with the program started as a process, against the tax
    /// authority's replacement.
    /// </summary>
    public class EmissorNFTestes : IClassFixture<SefazSubstituta>
    {
        static readonly XNamespace nfe = "http://www.portalfiscal.inf.br/nfe";
        /// <summary>
        /// ASCII is enough because the shared sale has no accents; the accented variant is encoded
        /// as UTF-8 where it is used.
        /// </summary>
        static readonly string Venda = Convert.ToBase64String(Encoding.ASCII.GetBytes(Apoio.Venda));

        [Fact]
        public void InicioAtendeAApiEGravaOChecknet()
        {
            using (Emissor emissor = new Emissor().Iniciar())
            {
                // An empty body is answered with the welcome banner instead of a command result.
                Assert.StartsWith("Bem vindo!! API para desenvolvedores", emissor.Enviar(""));
                Assert.Equal("|OK:|0000000|EMISSORNF OK|RETORNO:OK||", emissor.Enviar("|StatusEmissorNF|NFCe||"));
                // The connection check writes its result only after its timer fires, so this waits
                // for the file.
                Assert.Equal("OK:", Checknet(emissor));

                // This machine alone reaches the API: by name, but not at its network addresses.
                using (var cliente = new WebClient())
                {
                    // Going through localhost must work; each non-loopback IPv4 address of this
                    // machine must refuse, and with none present the loop asserts nothing.
                    Assert.Contains("EMISSORNF OK", cliente.UploadString("http://localhost:8689/", "|StatusEmissorNF|NFCe||"));
                    foreach (IPAddress ip in NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(u => u.Address)
                        .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)))
                        Assert.Throws<WebException>(() => cliente.UploadString("http://" + ip + ":8689/", "|StatusEmissorNF|NFCe||"));
                }
            }
        }

        [Fact]
        public void ValidadeDoCertificado()
        {
            using (Emissor emissor = new Emissor().Iniciar())
            {
                // The expected date comes from the same pfx, formatted by X509Certificate2, so the
                // program's answer has to match that text exactly.
                string validade = new X509Certificate2(Emissor.Certificado.Value, Apoio.Senha).GetExpirationDateString();
                Assert.Equal("|OK:|0000000|CONSULTAR VALIDADE CERTIFICADO|RETORNO:OK|" + validade + "|", emissor.Enviar("|ValidadeCertificado|NFCe||"));
                // A wrong password is answered as an error, and the program goes on serving.
                emissor.Configurar("SenhaA1Emitente", "errada");
                // Error answers carry a six-digit code field, while the program's own OK answers
                // carry seven.
                Assert.StartsWith("|ERRO:|000000|", emissor.Enviar("|ValidadeCertificado|NFCe||"));
                Assert.Equal("|OK:|0000000|EMISSORNF OK|RETORNO:OK||", emissor.Enviar("|StatusEmissorNF|NFCe||"));
                // Only this instance's copy is deleted; the shared certificate file stays.
                File.Delete(emissor.Pasta + "certificado.pfx");
                Assert.Equal("|ERRO:|000000|CERTIFICADO NAO LOCALIZADO|RETORNO:OK||", emissor.Enviar("|ValidadeCertificado|NFCe||"));
            }
        }

        [Fact]
        public void StatusServicoValidaOEnvelopeEDa107()
        {
            using (Emissor emissor = new Emissor().Iniciar())
            {
                // Status 107 comes from the replacement running on port 8690.
                Assert.Equal("|OK:|107|Servico em Operacao|RETORNO:OK|", emissor.Enviar("|StatusServico|NFCe||"));
                // Today's integration log must show the validation line for the status request.
                Assert.Contains("|XML NF VALIDO!|", Log(emissor));
            }
        }

        [Fact]
        public void VendaAutorizadaOnlineEAutomatica()
        {
            using (Emissor emissor = new Emissor().Iniciar())
            {
                // Autorizar already checks code 100 and the nfeProc root; these lines check the
                // signed NFe and its protocol inside it.
                XElement nfeProc = Autorizar(emissor);
                Assert.NotNull(nfeProc.Element(nfe + "NFe").Element(XName.Get("Signature", "http://www.w3.org/2000/09/xmldsig#")));
                Assert.Equal("100", nfeProc.Element(nfe + "protNFe").Descendants(nfe + "cStat").Single().Value);

                // A request without data reads no earlier request's sale.
                Assert.StartsWith("|ERRO:|", emissor.Enviar("|EnviarNF|NFCe||"));

                // Accented text goes out as it was signed.
                emissor.Configurar("FormaEmissaoWS", "Automatica");
                // Accented text in the settings as well as in the sale, both of which the
                // signature covers.
                emissor.Configurar("LogradouroEmitente", "RUA JOÃO NEGRÃO");
                // In Automatica the program goes online only after a successful connection check,
                // so this waits until the check has answered OK.
                Assert.Equal("OK:", Checknet(emissor));
                // UTF-8 here because the sale now carries É, which ASCII would turn into '?'.
                nfeProc = Autorizar(emissor, Convert.ToBase64String(Encoding.UTF8.GetBytes(Apoio.Venda.Replace("CAFE", "CAFÉ"))));
                Assert.Equal("CAFÉ 500G", nfeProc.Descendants(nfe + "xProd").First().Value);
            }
        }

        [Fact]
        public void ContingenciaOfflineSemConexaoOuPorModo()
        {
            // Not started yet: SemConexao changes the settings first, so the very first connection
            // check already fails.
            using (Emissor emissor = new Emissor())
            {
                SemConexao(emissor);
                XElement NFe = EmitirContingencia(emissor);
                // Drops the three-character prefix of the Id, leaving the 44-digit key.
                string chave = NFe.Descendants(nfe + "infNFe").Single().Attribute("Id").Value.Substring(3);
                // Same layout GeraXMLTestes builds for the offline QR code: key, 2, 2, two-digit
                // day of dhEmi, total 29.99, lowercase hex digest, 1, then the 40-character
                // upper-case SHA-1.
                Assert.Matches("\\?p=" + chave + "\\|2\\|2\\|[0-9]{2}\\|29.99\\|[0-9a-f]+\\|1\\|[0-9A-F]{40}$", NFe.Descendants(nfe + "qrCode").Single().Value);
                // A contingency sale is left as a pending batch file named after its key.
                Assert.True(File.Exists(Pendente(emissor, chave + "-ped-env-lot.xml")));

                // Forced off-line mode also issues in contingency, whatever the connection check
                // says.
                emissor.Configurar("FormaEmissaoWS", "Contingencia OFF-LINE");
                EmitirContingencia(emissor);

                emissor.Configurar("UFEmitente", "SP");
                // With UFEmitente changed to SP, the same sale is answered with the no-return
                // error instead of a contingency note.
                Assert.Equal("|ERRO:|000000|SEM RETORNO PARA O COMANDO|RETORNO:OK||", emissor.Enviar("|EnviarNF|NFCe|" + Venda + "|"));
            }
        }

        [Fact]
        public void ConsultaDaNota()
        {
            using (Emissor emissor = new Emissor().Iniciar())
            {
                string chave = Chave(Autorizar(emissor));
                // The key of the note just authorized comes back as authorized.
                Assert.Equal("|OK:|100|Autorizado o uso da NF-e|RETORNO:OK|", emissor.Enviar("|ConsultarNF|NFCe|" + chave + "|"));
                // A key that was never sent is answered 217 by the replacement.
                Assert.Equal("|OK:|217|Rejeicao: NF-e nao consta na base de dados da SEFAZ|RETORNO:OK|", emissor.Enviar("|ConsultarNF|NFCe|41261211222333000181650010000009991000000000|"));
            }
        }

        [Fact]
        public void CancelamentoOnlineEEmContingencia()
        {
            using (Emissor emissor = new Emissor().Iniciar())
            {
                XElement nfeProc = Autorizar(emissor);
                // The online cancellation carries the protocol number taken from the authorized
                // nfeProc.
                string[] retorno = emissor.Enviar("|CancelarNF|NFCe|" + Cancelamento(Chave(nfeProc), nfeProc.Descendants(nfe + "nProt").Single().Value) + "|").Split('|');
                Assert.Equal(new[] { "OK:", "135", "Evento registrado e vinculado a NF-e" }, retorno.Skip(1).Take(3));
                // Field 5 holds the event document in base64, just as it holds the note for
                // EnviarNF.
                XElement proc = XElement.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(retorno[5])));
                Assert.Equal(nfe + "procEventoNFe", proc.Name);
                // 110111 is the same event type that appears in the Id GeraXMLTestes checks for
                // cancellation requests.
                Assert.Equal("110111", proc.Element(nfe + "evento").Descendants(nfe + "tpEvento").Single().Value);
                Assert.Equal("135", proc.Element(nfe + "retEvento").Descendants(nfe + "cStat").Single().Value);

                emissor.Configurar("FormaEmissaoWS", "Contingencia OFF-LINE");
                string chave = Chave(EmitirContingencia(emissor));
                // A note issued in contingency has no protocol yet, so the cancellation goes
                // without nProt and is kept for later.
                Assert.Equal("|OK:|999999|CANC EMITIDO EM CONTINGENCIA|RETORNO:OK||", emissor.Enviar("|CancelarNF|NFCe|" + Cancelamento(chave, null) + "|"));
                // The pending cancellation sits beside the pending sale under the same key.
                Assert.True(File.Exists(Pendente(emissor, chave + "-ped-can.xml")));
            }
        }

        [Fact]
        public void ModoDeEmissaoFecharEAtualizar()
        {
            using (Emissor emissor = new Emissor().Iniciar())
            {
                // The mode switch is written into the copy's QuateMex.xml, where Configuracao
                // reads it back.
                Assert.Equal("|OK:|0000000|ENTRADA CONTINGENCIA OFF-LINE|RETORNO:OK||", emissor.Enviar("|EntradaContingenciaOFF|NFCe||"));
                Assert.Equal("Contingencia OFF-LINE", emissor.Configuracao("FormaEmissaoWS"));
                EmitirContingencia(emissor);
                Assert.Equal("|OK:|0000000|SAIDA CONTINGENCIA OFF-LINE|RETORNO:OK||", emissor.Enviar("|SaidaContingenciaOFF|NFCe||"));
                Assert.Equal("Normal ON-LINE", emissor.Configuracao("FormaEmissaoWS"));
                // After leaving contingency, the next sale is authorized online again.
                Autorizar(emissor);

                // Updating ends the running process and leaves a new one on the port that this
                // object does not track.
                Assert.Equal("|OK:|0000000|EMISSORNF ATUALIZADO COM SUCESSO|RETORNO:OK||", emissor.Enviar("|AtualizarEmissorNF|NFCe||"));
                // The tracked process must exit first, or Responde could still be reaching the old
                // one.
                Esperar(() => !emissor.Ativo, "fim do processo antigo");
                // Emissor.Dispose later closes this untracked process through the API.
                Esperar(() => Responde(emissor), "o processo novo");

                Assert.Equal("|OK:|0000000|EMISSORNF FECHADO COM SUCESSO|RETORNO:OK||", emissor.Enviar("|FecharEmissorNF|NFCe||"));
                // After closing, any request fails with WebException, which Responde counts as no
                // answer.
                Esperar(() => !Responde(emissor), "fim do programa");
            }
        }

        [Fact]
        public void ComandoInvalidoOuVazio()
        {
            using (Emissor emissor = new Emissor().Iniciar())
            {
                // A well-formed command with an unknown name gets its own message, unlike the
                // malformed ones below.
                Assert.Equal("|ERRO:|000000|COMANDO INVALIDO|RETORNO:OK||", emissor.Enviar("|Desconhecido|NFCe||"));
                // An empty command name is a reading error.
                Assert.Equal("|ERRO:|000000|ERRO LEITURA DO COMANDO|RETORNO:OK||", emissor.Enviar("||NFCe||"));
                // Too few fields is also a reading error.
                Assert.Equal("|ERRO:|000000|ERRO LEITURA DO COMANDO|RETORNO:OK||", emissor.Enviar("|StatusEmissorNF"));
                // The program still serves after bad input.
                Assert.Equal("|OK:|0000000|EMISSORNF OK|RETORNO:OK||", emissor.Enviar("|StatusEmissorNF|NFCe||"));
            }
        }

        [Fact]
        public void PendentesSaoEnviadosQuandoAConexaoVolta()
        {
            using (Emissor emissor = new Emissor())
            {
                SemConexao(emissor);
                // Sale number 123 issued offline; its key is the one later expected as authorized.
                string venda = Chave(EmitirContingencia(emissor));
                // Number 124 gives a second key, since the note number is part of the key.
                string cancelada = Chave(XElement.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(
                    emissor.Enviar("|EnviarNF|NFCe|" + Convert.ToBase64String(Encoding.ASCII.GetBytes(Apoio.Venda.Replace("nNF=123", "nNF=124"))) + "|").Split('|')[5]))));
                Assert.Equal("|OK:|999999|CANC EMITIDO EM CONTINGENCIA|RETORNO:OK||", emissor.Enviar("|CancelarNF|NFCe|" + Cancelamento(cancelada, null) + "|"));
                string pasta = Path.Combine(emissor.Pasta, "History", Apoio.CNPJ, "Contingencia", "NFCe");
                // Three pending files: two sales and one cancellation.
                Assert.Equal(3, Directory.GetFiles(pasta).Length);

                // With a reachable host the next check succeeds, and the program then sends what
                // was pending on its own.
                emissor.Configurar("HostCheckNET", "localhost");
                // An empty folder means every pending file was taken and sent.
                Esperar(() => Directory.GetFiles(pasta).Length == 0, "o envio dos pendentes");
                Assert.Equal("|OK:|100|Autorizado o uso da NF-e|RETORNO:OK|", emissor.Enviar("|ConsultarNF|NFCe|" + venda + "|"));
                // Code 101 shows the cancellation reached the replacement after the sale it refers
                // to.
                Assert.Equal("|OK:|101|Cancelamento de NF-e homologado|RETORNO:OK|", emissor.Enviar("|ConsultarNF|NFCe|" + cancelada + "|"));

                // The contingency sending log is named after today's date in ddMMyyyy.
                string log = File.ReadAllText(Path.Combine(emissor.Pasta, "Log", "EmissorNF", "EnvioContingenciaEmissorNF_" + DateTime.Now.ToString("ddMMyyyy")));
                Assert.Contains("|RETORNO SEFAZ " + venda + ": 150-", log);
                // The cancellation was kept unsigned while offline and is signed when it is sent.
                Assert.Contains("|ASSINADO " + cancelada + "|", log);
                Assert.Contains("|RETORNO SEFAZ " + cancelada + ": 135-", log);
                // The sale of the cancelled key must appear in the log before its cancellation.
                Assert.True(log.IndexOf("|ENVIO VENDA EM CONTINGENCIA " + cancelada) < log.IndexOf("|ENVIO CANCELAMENTO EM CONTINGENCIA " + cancelada));
            }
        }

        /// <summary>Starts the program in Automatica with hosts that can't be reached.</summary>
        static void SemConexao(Emissor emissor)
        {
            // The .invalid top-level domain is reserved never to resolve, so both connection
            // checks fail.
            emissor.Configurar("HostCheckNET", "offline.invalid");
            emissor.Configurar("HostCheckNET2", "offline.invalid");
            emissor.Configurar("FormaEmissaoWS", "Automatica");
            emissor.Iniciar();
            // ERRO: confirms the program has seen itself offline before any sale is sent.
            Assert.Equal("ERRO:", Checknet(emissor));
        }

        /// <summary>EnviarNF of the test sale, answered 100 with the nfeProc in base64.</summary>
        static XElement Autorizar(Emissor emissor, string venda = null)
        {
            // Without an argument the shared ASCII sale is sent.
            string[] retorno = emissor.Enviar("|EnviarNF|NFCe|" + (venda ?? Venda) + "|").Split('|');
            Assert.Equal(new[] { "OK:", "100", "Autorizado o uso da NF-e" }, retorno.Skip(1).Take(3));
            XElement nfeProc = XElement.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(retorno[5])));
            Assert.Equal(nfe + "nfeProc", nfeProc.Name);
            return nfeProc;
        }

        /// <summary>EnviarNF of the test sale, answered with the contingency NFC-e in base64.</summary>
        static XElement EmitirContingencia(Emissor emissor)
        {
            string[] retorno = emissor.Enviar("|EnviarNF|NFCe|" + Venda + "|").Split('|');
            Assert.Equal(new[] { "OK:", "999999", "EMITIDA EM CONTINGENCIA" }, retorno.Skip(1).Take(3));
            XElement NFe = XElement.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(retorno[5])));
            // tpEmis 9 marks a note issued offline in contingency.
            Assert.Equal("9", NFe.Descendants(nfe + "tpEmis").Single().Value);
            return NFe;
        }

        static string Cancelamento(string chave, string nProt)
        {
            // The nProt line is left out for a note issued in contingency, which has no protocol
            // to quote.
            return Convert.ToBase64String(Encoding.ASCII.GetBytes("[Cancelamento]\nchCanc=" + chave + "\n" + (nProt == null ? "" : "nProt=" + nProt + "\n") + "xJust=CLIENTE DESISTIU DA COMPRA\n"));
        }

        static string Chave(XElement documento)
        {
            // Works on an nfeProc as well as on a bare NFe, since it searches all descendants for
            // the one infNFe.
            return documento.Descendants(nfe + "infNFe").Single().Attribute("Id").Value.Substring(3);
        }

        static string Pendente(Emissor emissor, string arquivo)
        {
            return Path.Combine(emissor.Pasta, "History", Apoio.CNPJ, "Contingencia", "NFCe", arquivo);
        }

        /// <summary>The answer of the connection check once the timer has written it.</summary>
        static string Checknet(Emissor emissor)
        {
            string checknet = Path.Combine(emissor.Pasta, "Tmp", "checknet.txt");
            // Tmp is not copied into the test folder, so the file can only come from this run;
            // once it exists, later calls read it without waiting.
            Esperar(() => File.Exists(checknet), "Tmp/checknet.txt");
            return File.ReadAllText(checknet);
        }

        static string Log(Emissor emissor)
        {
            // Today's integration log, named with the date in ddMMyyyy.
            return File.ReadAllText(Path.Combine(emissor.Pasta, "Log", "EmissorNF", "IntegracaoEmissorNF_" + DateTime.Now.ToString("ddMMyyyy")));
        }

        static bool Responde(Emissor emissor)
        {
            try { return emissor.Enviar("|StatusEmissorNF|NFCe||").Contains("EMISSORNF OK"); }
            catch (System.Net.WebException) { return false; }
        }

        static void Esperar(Func<bool> condicao, string oque)
        {
            // Checks every 200 ms and fails the test with the given description after 30 s.
            for (DateTime limite = DateTime.Now.AddSeconds(30); !condicao(); Thread.Sleep(200))
                Assert.True(DateTime.Now < limite, "tempo esgotado esperando " + oque);
        }
    }
}
