/*
 * Exercises NF-e generation, signing, sending and answer reading against the service that the
 * SefazSubstituta class fixture provides. ComandosNF and GeraXML return pipe-delimited strings
 * whose element 1 is "OK:" or "ERRO:" and whose later elements carry file paths or the reply.
 * Enviar chains EnviaXMLNF, ExtrairMSGXML and LerXML into one answer string. Venda builds a signed
 * sale and lets a test alter it before or after signing.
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
    /// The sending chain the API jobs rest on (ComandosNF, SefazWebRequest, RetornoSefaz), in this
    /// process (see Apoio.PrepararLocal), against the tax authority's replacement.
    /// </summary>
    public class RegrasSefazTestes : IClassFixture<SefazSubstituta>
    {
        /// <summary>
        /// Every element lookup below is qualified with this namespace.
        /// </summary>
        static readonly XNamespace nfe = "http://www.portalfiscal.inf.br/nfe";
        readonly X509Certificate2 certificado;

        public RegrasSefazTestes()
        {
            // PrepararLocal runs before the certificate is loaded from Emissor.Certificado.Value.
            Apoio.PrepararLocal();
            certificado = new X509Certificate2(Emissor.Certificado.Value, Apoio.Senha);
        }

        [Fact]
        public void InutilizacaoAssinadaEmInfInutDa102()
        {
            // Element 2 of the result is the path of the generated XML file.
            string[] gerado = ComandosNF.GeraXMLNF("4.00", "PR", "Homologacao", Apoio.CNPJ, "2", "", "Inutilizacao", "65-NFCe", "1", "10", "12", "NUMERACAO PULADA NO PDV", "").Split('|');
            Assert.Equal("OK:", gerado[1]);
            // Only the infInut element is signed.
            Assert.StartsWith("|OK:|", ComandosNF.AssinaturaXMLNF(gerado[2], Emissor.Certificado.Value, Apoio.Senha, "2", "infInut"));
            Assert.Equal("|OK:|102|Inutilizacao de numero homologado|RETORNO:OK|", Enviar(gerado[2], "Inutilizacao"));
        }

        [Fact]
        public void AssinaturaEChaveConferidasNaAutorizacao()
        {
            // vNF is changed after signing, so the signature no longer matches the content, which
            // gives 297.
            string alterada = Venda(xml => xml.Descendants(nfe + "vNF").Single().Value = "1.00");
            Assert.Equal("|OK:|297|Rejeicao: Assinatura difere do calculado|RETORNO:OK|", Enviar(alterada, "Autorizacao"));

            string digito = Venda(null, xml =>
            {
                XAttribute id = xml.Descendants(nfe + "infNFe").Single().Attribute("Id");
                // The Id is three characters followed by the key, so index 46 is the key's last
                // digit. A final 0 becomes 1, and any other digit becomes 0. The content is signed
                // after this change, so only the check digit fails, which gives 253.
                id.Value = id.Value.Substring(0, 46) + (id.Value[46] == '0' ? '1' : '0');
            });
            // The answer is read by the key in the file name, so the file carries the changed key.
            string chaveAlterada = XElement.Load(digito).Descendants(nfe + "infNFe").Single().Attribute("Id").Value.Substring(3);
            // The file is renamed to carry the changed key.
            File.Move(digito, Path.Combine(Path.GetDirectoryName(digito), chaveAlterada + "-nfe.xml"));
            Assert.Equal("|OK:|253|Rejeicao: Digito Verificador da chave de acesso composta invalida|RETORNO:OK|", Enviar(Path.Combine(Path.GetDirectoryName(digito), chaveAlterada + "-nfe.xml"), "Autorizacao"));

            string valida = Venda();
            Assert.Equal("|OK:|100|Autorizado o uso da NF-e|RETORNO:OK|", Enviar(valida, "Autorizacao"));
            // The same signed file is sent twice: the first time it is authorised, and the second
            // time it is rejected as a duplicate.
            Assert.StartsWith("|OK:|204|Rejeicao: Duplicidade de NF-e", Enviar(valida, "Autorizacao"));
        }

        [Fact]
        public void CertificadoVencidoNaoEnvia()
        {
            // The certificate is built in a fresh temporary folder, and the test expects it to be
            // expired.
            var vencido = new X509Certificate2(Apoio.Certificado(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "vencido.pfx"), 0), Apoio.Senha);
            string status = ComandosNF.GeraXMLNF("4.00", "PR", "Homologacao", Apoio.CNPJ, "2", "", "StatusServico", "", "", "", "", "", "").Split('|')[2];
            // Result blocks until the send task completes.
            string retorno = ComandosNF.EnviaXMLNF(status, "PR", "Homologacao", vencido, Apoio.CNPJ, "2", "65-NFCe", "StatusServico").Result;
            Assert.Equal("|ERRO:||CERTIFICADO VENCIDO: " + vencido.GetExpirationDateString() + "|RETORNO:OK|", retorno);
            // No Envio history folder exists afterwards, so the expiry check comes before anything
            // is written.
            Assert.False(Directory.Exists(Apoio.Local + Path.Combine("History", Apoio.CNPJ, "EmissorNF", "Envio")));
        }

        [Fact]
        public void EnderecoDoServicoQueOEstadoNaoTemFicaVazio()
        {
            Assert.Equal("http://localhost:8690/ws/Autorizacao", LerXML.LeituraWebService("65-NFCe", "PR", "Homologacao", "Autorizacao"));
            // A service with no address configured for the state gives an empty string rather than
            // an error.
            Assert.Equal("", LerXML.LeituraWebService("65-NFCe", "PR", "Homologacao", "RetAutorizacao"));
        }

        [Fact]
        public void ExtracaoDoRetorno()
        {
            // A 44-digit key used in file names and in chNFe.
            const string chave = "41261211222333000181650010000001231695439792";
            string pasta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            string lote = "<retEnviNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><cStat>104</cStat><xMotivo>Lote processado</xMotivo><protNFe versao=\"4.00\"><infProt><chNFe>{0}</chNFe><cStat>100</cStat><xMotivo>Autorizado o uso da NF-e</xMotivo></infProt></protNFe></retEnviNFe>";

            // The saved path drops "-soap". It holds infProt when the protocol's chNFe matches the
            // key in the file name.
            string salvo = RetornoSefaz.ExtrairMSGXML(Path.Combine(pasta, chave + "-nfe-ret-soap.xml"), Soap(string.Format(lote, chave)), "2", "");
            Assert.Equal(Path.Combine(pasta, chave + "-nfe-ret.xml"), salvo);
            Assert.Equal("infProt", XElement.Load(salvo).Name.LocalName);
            Assert.Equal("|OK:|100|Autorizado o uso da NF-e|RETORNO:OK|", RetornoSefaz.LerXML(salvo, "2"));

            // A protocol for another key leaves the whole batch answer.
            salvo = RetornoSefaz.ExtrairMSGXML(Path.Combine(pasta, chave + "-nfe-ret-soap.xml"), Soap(string.Format(lote, chave.Replace('9', '8'))), "2", "");
            // Replacing 9 with 8 breaks the match, so the batch status 104 is read.
            Assert.Equal("|OK:|104|Lote processado|RETORNO:OK|", RetornoSefaz.LerXML(salvo, "2"));

            // For event replies the code read is that of the inner infEvento.
            salvo = RetornoSefaz.ExtrairMSGXML(Path.Combine(pasta, chave + "-ped-can-ret-soap.xml"),
                Soap("<retEnvEvento xmlns=\"http://www.portalfiscal.inf.br/nfe\"><cStat>128</cStat><xMotivo>Lote de Evento Processado</xMotivo><retEvento versao=\"1.00\"><infEvento><cStat>135</cStat><xMotivo>Evento registrado e vinculado a NF-e</xMotivo><chNFe>" + chave + "</chNFe></infEvento></retEvento></retEnvEvento>"), "2", "");
            Assert.Equal("|OK:|135|Evento registrado e vinculado a NF-e|RETORNO:OK|", RetornoSefaz.LerXML(salvo, "2"));

            // An envelope with an empty body gives null, and an empty path gives SEM RETORNO.
            Assert.Null(RetornoSefaz.ExtrairMSGXML(Path.Combine(pasta, "x-soap.xml"), "<Envelope><Body/></Envelope>", "2", ""));
            Assert.StartsWith("|ERRO:|000|SEM RETORNO|", RetornoSefaz.LerXML("", "2"));
        }

        /// <summary>Sends through ComandosNF and reads the answer as WSServer does.</summary>
        string Enviar(string arquivo, string servico)
        {
            // Element 2 is the path for the answer file, and element 3 is the raw reply that
            // ExtrairMSGXML parses.
            string[] retorno = ComandosNF.EnviaXMLNF(arquivo, "PR", "Homologacao", certificado, Apoio.CNPJ, "2", "65-NFCe", servico).Result.Split('|');
            Assert.Equal("OK:", retorno[1]);
            return RetornoSefaz.LerXML(RetornoSefaz.ExtrairMSGXML(retorno[2], retorno[3], "2", ""), "2");
        }

        /// <summary>The test sale from GeraXML, changed before and after it is signed.</summary>
        string Venda(Action<XElement> depois = null, Action<XElement> antes = null)
        {
            // Element 2 is the path of the sale XML built from Apoio.Venda.
            string arquivo = GeraXML.ConverteINIVendaNF(Apoio.Ini(Apoio.Venda), Apoio.CNPJ, "2", "1").Split('|')[2];
            Alterar(arquivo, antes);
            Assert.StartsWith("|OK:|", ComandosNF.AssinaturaXMLNF(arquivo, Emissor.Certificado.Value, Apoio.Senha, "2", "infNFe"));
            Alterar(arquivo, depois);
            return arquivo;
        }

        static void Alterar(string arquivo, Action<XElement> alteracao)
        {
            // A null alteration leaves the file untouched.
            if (alteracao == null) return;
            XElement xml = XElement.Load(arquivo);
            alteracao(xml);
            xml.Save(arquivo);
        }

        static string Soap(string corpo)
        {
            // Wraps the body in a SOAP 1.2 envelope under nfeResultMsg, which ExtrairMSGXML
            // unwraps.
            return "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Body><nfeResultMsg xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeAutorizacao4\">" + corpo + "</nfeResultMsg></soap:Body></soap:Envelope>";
        }
    }
}
