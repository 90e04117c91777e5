/*
 * Calls EmissorNF's static methods inside the test process instead of through the API. xUnit
 * builds a new instance for each test, so the constructor prepares the base folder and empties
 * History before every one of them. Each generating method answers with a '|'-separated string
 * whose field 1 is OK: or ERRO: and field 2 the path of the file it wrote; the tests load that
 * file and check keys, totals, Ids and QR codes against values recomputed here.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using EmissorNF;
using Xunit;

namespace Tests
{
    /// <summary>
    /// GeraXML and what it reads (the sale INI through LerINI, the settings through LerXML), in
    /// this process (see Apoio.PrepararLocal).
    /// </summary>
    public class GeraXMLTestes
    {
        static readonly string Local = Apoio.Local;
        static readonly XNamespace nfe = "http://www.portalfiscal.inf.br/nfe";
        /// <summary>
        /// The expected QR codes are rebuilt from this address and this CSC, so both must agree
        /// with the copied settings.
        /// </summary>
        const string URLQR = "http://localhost:8690/nfce/qrcode";
        const string CSC = "CSC0000000000000000000000000000000000001";

        public GeraXMLTestes()
        {
            Apoio.PrepararLocal();
        }

        [Fact]
        public void VendaNormalTemChaveItensTotaisEQrCode()
        {
            // The last argument "1" gives a normal sale; "2" in the next test gives a contingency
            // one.
            string[] retorno = GeraXML.ConverteINIVendaNF(Apoio.Ini(Apoio.Venda), Apoio.CNPJ, "2", "1").Split('|');
            Assert.Equal("OK:", retorno[1]);
            XElement NFe = XElement.Load(retorno[2]);

            string chave = NFe.Element(nfe + "infNFe").Attribute("Id").Value.Substring(3);
            Assert.Equal(44, chave.Length);
            // The first 35 digits are "41", year and month as yyMM, the 14-digit CNPJ, model 65,
            // series 1 padded to 001, number 123 padded to nine digits, and emission type 1:
            // 2+4+14+2+3+9+1 = 35.
            Assert.Equal("41" + DateTime.Now.ToString("yyMM") + Apoio.CNPJ + "65" + "001" + "000000123" + "1", chave.Substring(0, 35));
            // The check digit is modulo 11 over the first 43 digits; a remainder of 0 or 1 gives
            // 0.
            Assert.Equal(Apoio.DigitoChave(chave.Substring(0, 43)).ToString(), chave.Substring(43));
            Assert.Equal(chave.Substring(43), Valor(NFe, "cDV"));
            // Digits 35 to 42 of the key are the eight-digit cNF.
            Assert.Equal(chave.Substring(35, 8), Valor(NFe, "cNF"));
            // The file name carries no digits other than the key.
            Assert.Equal(chave, string.Concat(Path.GetFileName(retorno[2]).Where(char.IsDigit)));

            Assert.Equal(new[] { "CAFE 500G", "ACUCAR 1KG" }, NFe.Descendants(nfe + "xProd").Select(x => x.Value));
            // 2 × 12.50 + 4.99 = 29.99.
            Assert.Equal("29.99", Valor(NFe, "vNF"));
            // Change due is 50.00 paid − 29.99 = 20.01.
            Assert.Equal("20.01", Valor(NFe, "vTroco"));
            Assert.Equal("LOJA EXEMPLO LTDA", Valor(NFe, "xNome"));

            string p = chave + "|2|2|1";
            // Online form: p is key|2|2|1, and the hash is the upper-case SHA-1 of p followed by
            // the CSC.
            Assert.Equal(URLQR + "?p=" + p + "|" + Apoio.Sha1(p + CSC), Valor(NFe, "qrCode"));
        }

        [Fact]
        public void ContingenciaFicaPendenteERecebeQrCodeOfflineSemQuebrarAAssinatura()
        {
            string[] retorno = GeraXML.ConverteINIVendaNF(Apoio.Ini(Apoio.Venda), Apoio.CNPJ, "2", "2").Split('|');
            Assert.Equal("OK:", retorno[1]);
            string arquivo = retorno[2];
            string chave = string.Concat(Path.GetFileName(arquivo).Where(char.IsDigit));
            // Contingency sales are written directly into the pending folder, named with the key.
            Assert.Equal(Path.Combine(Local + "History", Apoio.CNPJ, "Contingencia", "NFCe", chave + "-ped-env-lot.xml"), arquivo);
            // Index 34 is the emission-type digit of the key, 9 here where the normal sale has 1.
            Assert.Equal('9', chave[34]);
            XElement NFe = XElement.Load(arquivo);
            Assert.Equal("9", Valor(NFe, "tpEmis"));
            Assert.NotEmpty(Valor(NFe, "dhCont"));
            // The contingency justification must be at least 15 characters long.
            Assert.True(Valor(NFe, "xJust").Length >= 15);

            // This test makes its own certificate with openssl instead of sharing the API tests'
            // one.
            string pfx = Apoio.Certificado(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "a1.pfx"));
            string[] assinado = AssinaXML.Assinar(arquivo, "infNFe", pfx, Apoio.Senha).Split('|');
            Assert.Equal("OK:", assinado[1]);
            Assert.Contains("<infNFe", assinado[3]);
            string digest = RetornoSefaz.ExtrairDIGESTXML(arquivo, "2");
            // The digest read from the signed file is written into the QR code afterwards, which
            // is why signing has to come first.
            Assert.StartsWith("|OK:|", GeraXML.GravaDigestNFCeCont(arquivo, digest, "2"));

            NFe = XElement.Load(arquivo);
            // Each character of the digest becomes two lowercase hex digits; 'A' (65), for
            // example, becomes "41".
            string digVal = string.Concat(digest.Select(c => ((int)c).ToString("x2")));
            // For a dhEmi written as yyyy-MM-dd…, characters 8 and 9 are the day.
            string p = chave + "|2|2|" + Valor(NFe, "dhEmi").Substring(8, 2) + "|29.99|" + digVal + "|1";
            Assert.Equal(URLQR + "?p=" + p + "|" + Apoio.Sha1(p + CSC), Valor(NFe, "qrCode"));
            // Rewriting the QR code must leave the signature valid under the same certificate.
            Assert.True(AssinaXML.VerifyXmlFile(arquivo, new X509Certificate2(pfx, Apoio.Senha)));
        }

        [Fact]
        public void PedidosDeServico()
        {
            // Only passed through and found again in the outputs; its digits are never checked.
            const string chave = "41261211222333000181650010000001231695439792";

            XElement status = XElement.Load(GeraXML.StatusServicoEnvio("4.00", "2", "41", Apoio.CNPJ, "2").Split('|')[2]);
            Assert.Equal(nfe + "consStatServ", status.Name);
            // The three child elements, in order, carry 2, 41 and STATUS.
            Assert.Equal(new[] { "2", "41", "STATUS" }, status.Elements().Select(e => e.Value));

            string[] consulta = GeraXML.ConsultaProtocoloEnvio("4.00", "2", "41", Apoio.CNPJ, chave, "2").Split('|');
            Assert.Equal(chave, XElement.Load(consulta[2]).Element(nfe + "chNFe").Value);
            Assert.Equal(chave, string.Concat(Path.GetFileName(consulta[2]).Where(char.IsDigit)));

            XElement inut = XElement.Load(GeraXML.InutilizacaoEnvio("4.00", "2", "41", Apoio.CNPJ, "65", "2", "1", "10", "12", "NUMERACAO PULADA NO PDV").Split('|')[2]);
            // After ID, 41 and yy come the CNPJ, then 65, series 1 as 001, start 10 and end 12
            // each padded to nine digits.
            Assert.Equal("ID41" + DateTime.Now.ToString("yy") + Apoio.CNPJ + "65001000000010000000012", inut.Element(nfe + "infInut").Attribute("Id").Value);

            string[] canc = GeraXML.CancelamentoEnvio("4.00", "2", "41", Apoio.CNPJ, "65", "2", chave, "VENDA CANCELADA PELO CLIENTE", "141260000000001").Split('|');
            XElement infEvento = XElement.Load(canc[2]).Element(nfe + "infEvento");
            // Event Id is ID, type 110111, the 44-digit key and 01.
            Assert.Equal("ID110111" + chave + "01", infEvento.Attribute("Id").Value);
            Assert.Equal("110111", Valor(infEvento, "tpEvento"));
            Assert.Equal("141260000000001", Valor(infEvento, "nProt"));
            Assert.Equal(chave, string.Concat(Path.GetFileName(canc[2]).Where(char.IsDigit)));
        }

        [Fact]
        public void VendaSemNumeroVoltaErroELogado()
        {
            // No nNF in the section, so generation must fail before writing any XML.
            string retorno = GeraXML.ConverteINIVendaNF(Apoio.Ini("[Identificacao]\nserie=1\n[Produto001]\ncProd=1\nqCom=1\nvUnCom=1\n"), Apoio.CNPJ, "2", "1");
            // The code field is empty and the message names the missing number.
            Assert.StartsWith("|ERRO:||GERA XML VENDA FALHOU: SERIE OU NUMERO DA NOTA NAO INFORMADO", retorno);
            Assert.EndsWith("|RETORNO:OK|", retorno);
            string log = Path.Combine(Local + "Log", "EmissorNF", "IntegracaoEmissorNF_" + DateTime.Now.ToString("ddMMyyyy"));
            // The failure is also written to today's integration log.
            Assert.Contains("GERA XML VENDA FALHOU", File.ReadAllText(log));
        }

        [Fact]
        public void LeituraDoIni()
        {
            // The INI has a ';' comment line, spaces around the section name and key, a quoted
            // value with trailing spaces, and a later section repeating nNF.
            string ini = Apoio.Ini("; venda\n[ Identificacao ]\n nNF = 77 \nxJust=\"COM ESPACOS NO FIM  \"\n[Outra]\nnNF=1\n");
            // Section and key match without regard to case, the value is trimmed, and only the
            // named section is read.
            Assert.Equal("77", LerINI.LerValor(ini, "identificacao", "NNF"));
            // Quotes are stripped while the spaces inside them are kept.
            Assert.Equal("COM ESPACOS NO FIM  ", LerINI.LerValor(ini, "Identificacao", "xJust"));
            // A missing key reads as an empty string.
            Assert.Equal("", LerINI.LerValor(ini, "Identificacao", "serie"));
            Assert.False(LerINI.ExisteValor(ini, "Nenhuma", "nNF"));
        }

        [Fact]
        public void RemoverAcentosMantemMaiusculasEMinusculas()
        {
            // Only accents are removed; upper and lower case stay as they were.
            Assert.Equal("<xMotivo>Autorizacao de Uso; Cancelamento homologado</xMotivo>",
                NormalizarStrings.RemoverAcentos("<xMotivo>Autorização de Uso; Cancelamento homologado</xMotivo>"));
        }

        static string Valor(XElement raiz, string nome)
        {
            // Single also makes every lookup assert that exactly one such element exists.
            return raiz.Descendants(nfe + nome).Single().Value;
        }
    }
}
