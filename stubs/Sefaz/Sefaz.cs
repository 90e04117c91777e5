// Stand-in for the tax authority's (SEFAZ) NF-e/NFC-e web services, which can't be reached here.
// A small SOAP 1.2 server on localhost (port from the first argument, 8690 by default) that answers
// the six services EmissorNF calls, in layout 4.00, each reply a nfeResultMsg holding the service's
// return element, worked out from the request:
//   consStatServ -> retConsStatServ 107;
//   enviNFe      -> retEnviNFe/protNFe: checks the signature (297) and the access key (253 check
//                   digit, 502 key and fields differ), 204 for a key already authorised, 150 for a
//                   contingency document (tpEmis 9), else 100, with a protocol number and digVal;
//   consSitNFe   -> 100 with protNFe for an authorised key, 101 once cancelled, 217 unknown;
//   envEvento    -> retEnvEvento/retEvento for cancellation 110111: 135, or 297 bad signature,
//                   217 unknown key, 222 protocol differs, 573 already cancelled;
//   inutNFe      -> retInutNFe 102 (297 bad signature).
// What it authorises is kept in memory while it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace Sefaz
{
    static class Programa
    {
        const string nfe = "http://www.portalfiscal.inf.br/nfe";
        /// <summary>
        /// Authorisations live only in this dictionary, so a restart forgets them and an earlier
        /// key then answers 217. The real service keeps them.
        /// </summary>
        static readonly Dictionary<string, Autorizada> autorizadas = new Dictionary<string, Autorizada>();
        static long protocolo;

        class Autorizada { public string nProt, digVal; public bool cancelada; }

        static void Main(string[] args)
        {
            string porta = args.Length > 0 ? args[0] : "8690";
            var servidor = new HttpListener();
            servidor.Prefixes.Add("http://localhost:" + porta + "/");
            servidor.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            servidor.Start();
            Console.WriteLine("SEFAZ substituta em http://localhost:" + porta + "/");
            while (true)
            {
                HttpListenerContext contexto = servidor.GetContext();
                string resposta;
                try
                {
                    resposta = Atender(new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd());
                }
                catch (Exception ex)
                {
                    Console.WriteLine("pedido recusado: " + ex.Message);
                    contexto.Response.StatusCode = 400;
                    resposta = ex.Message;
                }
                byte[] corpo = Encoding.UTF8.GetBytes(resposta);
                contexto.Response.ContentType = "application/soap+xml; charset=utf-8";
                contexto.Response.ContentLength64 = corpo.Length;
                contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
                contexto.Response.Close();
            }
        }

        static string Atender(string soap)
        {
            var pedido = new XmlDocument { PreserveWhitespace = true };
            // The request is never checked against the layout schema. The real service rejects a
            // message that fails it before looking at its content.
            pedido.LoadXml(soap);
            XmlElement dados = (XmlElement)pedido.GetElementsByTagName("nfeDadosMsg")[0];
            XmlElement mensagem = dados.ChildNodes.OfType<XmlElement>().First();
            string servico, retorno;
            switch (mensagem.LocalName)
            {
                case "consStatServ":
                    servico = "NFeStatusServico4";
                    retorno = Elemento("retConsStatServ", "4.00", Campos(mensagem, "tpAmb"), "<cStat>107</cStat><xMotivo>Servico em Operacao</xMotivo>" + Campo("cUF", Texto(mensagem, "cUF")) + Campo("dhRecbto", Agora()) + "<tMed>1</tMed>");
                    break;
                case "enviNFe":
                    servico = "NFeAutorizacao4";
                    XmlElement NFe = (XmlElement)mensagem.GetElementsByTagName("NFe", nfe)[0];
                    retorno = Elemento("retEnviNFe", "4.00", Campos(NFe, "tpAmb"), "<cStat>104</cStat><xMotivo>Lote processado</xMotivo>" + Campos(NFe, "cUF") + Campo("dhRecbto", Agora()) + Autorizar(NFe));
                    break;
                case "consSitNFe":
                    servico = "NFeConsultaProtocolo4";
                    retorno = Elemento("retConsSitNFe", "4.00", Campos(mensagem, "tpAmb"), Situacao(Texto(mensagem, "chNFe"), Texto(mensagem, "tpAmb")));
                    break;
                case "envEvento":
                    servico = "NFeRecepcaoEvento4";
                    XmlElement evento = (XmlElement)mensagem.GetElementsByTagName("evento", nfe)[0];
                    retorno = Elemento("retEnvEvento", "1.00", Campos(mensagem, "idLote") + Campos(evento, "tpAmb"), "<cOrgao>" + Texto(evento, "cOrgao") + "</cOrgao><cStat>128</cStat><xMotivo>Lote de Evento Processado</xMotivo>" + Cancelar(evento));
                    break;
                case "inutNFe":
                    servico = "NFeInutilizacao4";
                    bool assinada = Assinada(mensagem);
                    string infInut = Campos(mensagem, "tpAmb") + Campo("verAplic", "SEFAZ-SUBSTITUTA")
                        + (assinada ? "<cStat>102</cStat><xMotivo>Inutilizacao de numero homologado</xMotivo>" : Rejeicao297)
                        + Campos(mensagem, "cUF", "ano", "CNPJ", "mod", "serie", "nNFIni", "nNFFin") + Campo("dhRecbto", Agora()) + (assinada ? Campo("nProt", NovoProtocolo(Texto(mensagem, "cUF"))) : "");
                    retorno = "<retInutNFe xmlns=\"" + nfe + "\" versao=\"4.00\"><infInut>" + infInut + "</infInut></retInutNFe>";
                    break;
                default:
                    throw new Exception("servico desconhecido: " + mensagem.LocalName);
            }
            Console.WriteLine(servico + ": cStat " + string.Join(" ", System.Text.RegularExpressions.Regex.Matches(retorno, "<cStat>(\\d+)</cStat>").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value)));
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Body>"
                + "<nfeResultMsg xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/" + servico + "\">" + retorno + "</nfeResultMsg></soap:Body></soap:Envelope>";
        }

        const string Rejeicao297 = "<cStat>297</cStat><xMotivo>Rejeicao: Assinatura difere do calculado</xMotivo>";

        static string Autorizar(XmlElement NFe)
        {
            XmlElement infNFe = (XmlElement)NFe.GetElementsByTagName("infNFe", nfe)[0];
            string id = infNFe.GetAttribute("Id");
            string chave = id.StartsWith("NFe") ? id.Substring(3) : id;
            string digVal = Texto(NFe, "DigestValue");
            string situacao;
            if (!Assinada(NFe))
                situacao = Rejeicao297;
            else if (chave.Length != 44 || !chave.All(char.IsDigit))
                situacao = "<cStat>502</cStat><xMotivo>Rejeicao: Erro na Chave de Acesso - Campo Id nao corresponde a concatenacao dos campos correspondentes</xMotivo>";
            else if (DigitoVerificador(chave.Substring(0, 43)) != chave[43] - '0')
                situacao = "<cStat>253</cStat><xMotivo>Rejeicao: Digito Verificador da chave de acesso composta invalida</xMotivo>";
            else if (chave != ChaveDosCampos(infNFe))
                situacao = "<cStat>502</cStat><xMotivo>Rejeicao: Erro na Chave de Acesso - Campo Id nao corresponde a concatenacao dos campos correspondentes</xMotivo>";
            else if (autorizadas.ContainsKey(chave))
                situacao = "<cStat>204</cStat><xMotivo>Rejeicao: Duplicidade de NF-e [nProt:" + autorizadas[chave].nProt + "]</xMotivo>";
            else
            {
                var autorizada = new Autorizada { nProt = NovoProtocolo(chave.Substring(0, 2)), digVal = digVal };
                autorizadas[chave] = autorizada;
                return Protocolo(chave, Texto(infNFe, "tpAmb"), autorizada, Texto(infNFe, "tpEmis") == "9"
                    ? "<cStat>150</cStat><xMotivo>Autorizado o uso da NF-e, autorizacao fora de prazo</xMotivo>"
                    : "<cStat>100</cStat><xMotivo>Autorizado o uso da NF-e</xMotivo>");
            }
            return Protocolo(chave, Texto(infNFe, "tpAmb"), new Autorizada { digVal = digVal }, situacao);
        }

        /// <summary>protNFe of the answer; a rejection has no protocol number.</summary>
        static string Protocolo(string chave, string tpAmb, Autorizada autorizada, string situacao)
        {
            return "<protNFe versao=\"4.00\"><infProt>" + Campo("tpAmb", tpAmb) + Campo("verAplic", "SEFAZ-SUBSTITUTA") + Campo("chNFe", chave)
                + Campo("dhRecbto", Agora()) + (autorizada.nProt == null ? "" : Campo("nProt", autorizada.nProt)) + Campo("digVal", autorizada.digVal) + situacao + "</infProt></protNFe>";
        }

        static string Situacao(string chave, string tpAmb)
        {
            Autorizada autorizada;
            if (!autorizadas.TryGetValue(chave, out autorizada))
                return "<cStat>217</cStat><xMotivo>Rejeicao: NF-e nao consta na base de dados da SEFAZ</xMotivo>" + Campo("cUF", chave.Length > 2 ? chave.Substring(0, 2) : "") + Campo("chNFe", chave);
            if (autorizada.cancelada)
                return "<cStat>101</cStat><xMotivo>Cancelamento de NF-e homologado</xMotivo>" + Campo("cUF", chave.Substring(0, 2)) + Campo("chNFe", chave);
            return "<cStat>100</cStat><xMotivo>Autorizado o uso da NF-e</xMotivo>" + Campo("cUF", chave.Substring(0, 2)) + Campo("chNFe", chave)
                + Protocolo(chave, tpAmb, autorizada, "<cStat>100</cStat><xMotivo>Autorizado o uso da NF-e</xMotivo>");
        }

        static string Cancelar(XmlElement evento)
        {
            string chave = Texto(evento, "chNFe");
            Autorizada autorizada;
            string situacao, nProt = "";
            // Only cancellation 110111 is handled, and any other event type gets 490 here. The
            // real service also registers other events, such as the correction letter.
            if (!Assinada(evento))
                situacao = Rejeicao297;
            else if (Texto(evento, "tpEvento") != "110111")
                situacao = "<cStat>490</cStat><xMotivo>Rejeicao: Tipo do evento nao atendido</xMotivo>";
            else if (!autorizadas.TryGetValue(chave, out autorizada))
                situacao = "<cStat>217</cStat><xMotivo>Rejeicao: NF-e nao consta na base de dados da SEFAZ</xMotivo>";
            else if (autorizada.cancelada)
                situacao = "<cStat>573</cStat><xMotivo>Rejeicao: Duplicidade de Evento</xMotivo>";
            else if (autorizada.nProt != Texto(evento, "nProt"))
                situacao = "<cStat>222</cStat><xMotivo>Rejeicao: Protocolo de Autorizacao de Uso difere do cadastrado</xMotivo>";
            else
            {
                autorizada.cancelada = true;
                nProt = Campo("nProt", NovoProtocolo(chave.Substring(0, 2)));
                situacao = "<cStat>135</cStat><xMotivo>Evento registrado e vinculado a NF-e</xMotivo>";
            }
            return "<retEvento versao=\"1.00\"><infEvento>" + Campos(evento, "tpAmb") + Campo("verAplic", "SEFAZ-SUBSTITUTA") + Campos(evento, "cOrgao") + situacao
                + Campo("chNFe", chave) + Campos(evento, "tpEvento") + "<xEvento>Cancelamento registrado</xEvento>" + Campos(evento, "nSeqEvento")
                + Campo("dhRegEvento", Agora()) + nProt + "</infEvento></retEvento>";
        }

        /// <summary>Checks the enveloped signature of the element, with the key of its certificate.</summary>
        static bool Assinada(XmlElement elemento)
        {
            try
            {
                var documento = new XmlDocument { PreserveWhitespace = true };
                documento.AppendChild(documento.ImportNode(elemento, true));
                XmlNodeList assinatura = documento.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                if (assinatura.Count != 1) return false;
                var assinado = new SignedXml(documento);
                assinado.LoadXml((XmlElement)assinatura[0]);
                // Only the signature is checked, against the key of the certificate it carries.
                // The real service also validates that certificate.
                return assinado.CheckSignature();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>cUF, AAMM of dhEmi, CNPJ, model, series, number, tpEmis, cNF and cDV of the note.</summary>
        static string ChaveDosCampos(XmlElement infNFe)
        {
            string dhEmi = Texto(infNFe, "dhEmi");
            return Texto(infNFe, "cUF") + (dhEmi.Length >= 7 ? dhEmi.Substring(2, 2) + dhEmi.Substring(5, 2) : "")
                + Texto((XmlElement)infNFe.GetElementsByTagName("emit", nfe)[0], "CNPJ") + Texto(infNFe, "mod")
                + Texto(infNFe, "serie").PadLeft(3, '0') + Texto(infNFe, "nNF").PadLeft(9, '0') + Texto(infNFe, "tpEmis")
                + Texto(infNFe, "cNF").PadLeft(8, '0') + Texto(infNFe, "cDV");
        }

        static int DigitoVerificador(string chave)
        {
            int soma = 0;
            for (int i = 0; i < chave.Length; i++)
                soma += (chave[chave.Length - 1 - i] - '0') * (2 + i % 8);
            return soma % 11 < 2 ? 0 : 11 - soma % 11;
        }

        static string NovoProtocolo(string cUF)
        {
            return "1" + cUF + DateTime.Now.ToString("yy") + (++protocolo).ToString("D10");
        }

        static string Elemento(string nome, string versao, string inicio, string resto)
        {
            return "<" + nome + " xmlns=\"" + nfe + "\" versao=\"" + versao + "\">" + inicio + Campo("verAplic", "SEFAZ-SUBSTITUTA") + resto + "</" + nome + ">";
        }

        static string Campos(XmlElement origem, params string[] nomes)
        {
            return string.Concat(nomes.Select(nome => Campo(nome, Texto(origem, nome))));
        }

        static string Campo(string nome, string valor)
        {
            return "<" + nome + ">" + System.Security.SecurityElement.Escape(valor) + "</" + nome + ">";
        }

        static string Texto(XmlElement origem, string nome)
        {
            XmlNode no = origem.GetElementsByTagName(nome, nfe).Cast<XmlNode>().FirstOrDefault()
                ?? origem.GetElementsByTagName(nome, SignedXml.XmlDsigNamespaceUrl).Cast<XmlNode>().FirstOrDefault();
            return no == null ? "" : no.InnerText;
        }

        static string Agora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
        }
    }
}
