/*
 * Three static steps, each returning a result string instead of throwing. The first builds request
 * XML from readable option names, the second signs a file in place, and the third posts XML to a
 * service endpoint. Failures caught here become "|ERRO:||...|RETORNO:OK|" strings. TipoMSG chooses
 * where they are logged: "1" goes to GravaLog, "2" goes to GravaLogIntegracao, and any other value
 * is not logged.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace EmissorNF
{
    public class ComandosNF
    {
        /// <summary>
        /// Shared by all callers: AssinaturaXMLNF stores its result here before returning it, so
        /// the value stays until the next signing call. EnviaXMLNF declares a local of the same
        /// name, which hides this field.
        /// </summary>
        public static string Retorno = null;

        public static string GeraXMLNF(string nVersaoWS, string SiglaUF, string AmbNF, string CNPJ, string TipoMSG, string chave, string TipoServico, string ModeloNF, string SerieNF, string FaixaIni, string FaixaFin, string JustificNF, string nProtocolo)
        {
            // These stay null when no case below matches; for example, an AmbNF other than
            // "Producao" or "Homologacao" passes a null environment code on to GeraXML.
            string mRetorno = null;
            string mTpAmb = null;
            string mMod = null;
            string mcUF;

            try
            {
                // For example, "Homologacao" yields the code "2".
                switch (AmbNF)
                {
                    case "Producao":
                        mTpAmb = "1";
                        break;
                    case "Homologacao":
                        mTpAmb = "2";
                        break;
                }

                // Only the Inutilizacao and RecepcaoEvento requests use mMod; "65-NFCe" becomes
                // "65".
                switch (ModeloNF)
                {
                    case "55-NFe":
                        mMod = "55";
                        break;
                    case "65-NFCe":
                        mMod = "65";
                        break;
                }

                mcUF = GetUF.codUFs(SiglaUF);

                // The "Autorizacao" case and any unmatched service name build nothing, so the
                // method returns null rather than an error string.
                switch (TipoServico)
                {
                    case "StatusServico":
                        mRetorno = GeraXML.StatusServicoEnvio(nVersaoWS, mTpAmb, mcUF, CNPJ, TipoMSG);
                        break;
                    case "ConsultaProtocolo":
                        mRetorno = GeraXML.ConsultaProtocoloEnvio(nVersaoWS, mTpAmb, mcUF, CNPJ, chave, TipoMSG);
                        break;
                    case "Inutilizacao":
                        mRetorno = GeraXML.InutilizacaoEnvio(nVersaoWS, mTpAmb, mcUF, CNPJ, mMod, TipoMSG, SerieNF, FaixaIni, FaixaFin, JustificNF);
                        break;
                    case "RecepcaoEvento":
                        mRetorno = GeraXML.CancelamentoEnvio(nVersaoWS, mTpAmb, mcUF, CNPJ, mMod, TipoMSG, chave, JustificNF, nProtocolo);
                        break;
                    case "Autorizacao":
                        break;
                }
            }
            catch (Exception ex)
            {
                // The logged text has its line breaks removed so it stays on one line, while the
                // returned string below keeps the raw message.
                if (TipoMSG == "1")
                {
                    LogsEmissorNF.GravaLog.Log("ENVIO COMANDO XML FALHOU: " + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""));
                }
                else if (TipoMSG == "2")
                {
                    LogsEmissorNF.GravaLogIntegracao.Log("ENVIO COMANDO XML FALHOU: " + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""));
                }

                mRetorno = "|ERRO:||ENVIO COMANDO XML FALHOU: " + ex.Message + "|RETORNO:OK|";
            }

            return mRetorno;
        }

        public static string AssinaturaXMLNF(string NomeXML, string caminhoCert, string senhaCert, string TipoMSG,string TagXML)
        {
            try
            {
                // TagXML becomes the name of the element to sign. Assinar turns its own failures
                // into error strings, so this catch only sees exceptions that escape it, such as a
                // failing log write inside its handlers.
                Retorno = AssinaXML.Assinar(NomeXML, TagXML, caminhoCert, senhaCert);
            }
            catch (Exception ex)
            {
                if (TipoMSG == "1")
                {
                    LogsEmissorNF.GravaLog.Log("GERA ASSINATURA FALHOU: " + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""));
                }
                else if (TipoMSG == "2")
                {
                    LogsEmissorNF.GravaLogIntegracao.Log("GERA ASSINATURA FALHOU: " + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""));
                }

                Retorno = "|ERRO:||GERA ASSINATURA FALHOU: " + ex.Message + "|RETORNO:OK|";
            }

            return Retorno;
        }

        public static async Task<string> EnviaXMLNF(string XML, string SiglaUF, string AmbNF, X509Certificate2 certificado, string CNPJ, string TipoMSG, string ModeloNF, string TipoServico)
        {
            string urlSefaz = null;
            string TipoComando = null;
            string Retorno;

            try
            {
                // urlSefaz holds a fixed namespace URI and TipoComando a service name, and both
                // are passed through to SefazWebRequest; an unmatched TipoServico leaves both null
                // and the request still goes ahead.
                switch (TipoServico)
                {
                    case "StatusServico":
                        urlSefaz = @"http://www.portalfiscal.inf.br/nfe/wsdl/NFeStatusServico4/nfeStatusServicoNF";
                        TipoComando = "NFeStatusServico4";
                        break;
                    case "Autorizacao":
                        urlSefaz = @"http://www.portalfiscal.inf.br/nfe/wsdl/NFeAutorizacao4/nfeAutorizacaoNF";
                        TipoComando = "NFeAutorizacao4";
                        break;
                    case "RetAutorizacao":
                        urlSefaz = @"http://www.portalfiscal.inf.br/nfe/wsdl/NFeRetAutorizacao4/nfeRetAutorizacaoNF";
                        TipoComando = "NFeRetAutorizacao4";
                        break;
                    case "ConsultaProtocolo":
                        urlSefaz = @"http://www.portalfiscal.inf.br/nfe/wsdl/NFeConsultaProtocolo4/nfeConsultaProtocoloNF";
                        TipoComando = "NFeConsultaProtocolo4";
                        break;
                    case "Inutilizacao":
                        urlSefaz = @"http://www.portalfiscal.inf.br/nfe/wsdl/NFeInutilizacao4/nfeInutilizacaoNF";
                        TipoComando = "NFeInutilizacao4";
                        break;
                    case "RecepcaoEvento":
                        urlSefaz = @"http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4/nfeRecepcaoEventoNF";
                        TipoComando = "NFeRecepcaoEvento4";
                        break;
                }

                // The endpoint address is looked up separately, from model, state, environment and
                // service name.
                string urlUF = LerXML.LeituraWebService(ModeloNF, SiglaUF, AmbNF, TipoServico);

                Retorno = await SefazWebRequest.RequestWebService(XML, urlUF, urlSefaz, certificado, CNPJ, TipoComando, TipoMSG);
            }
            catch (Exception ex)
            {
                if (TipoMSG == "1")
                {
                    LogsEmissorNF.GravaLog.Log("ENVIO COMANDO SEFAZ FALHOU: " + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""));
                }
                else if (TipoMSG == "2")
                {
                    LogsEmissorNF.GravaLogIntegracao.Log("ENVIO COMANDO SEFAZ FALHOU: " + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""));
                }

                Retorno = "|ERRO:||ENVIO COMANDO SEFAZ FALHOU: " + ex.Message + "|RETORNO:OK|";
            }

            // Retorno is already set here, so Task.FromResult only wraps a finished value.
            return await Task.FromResult(Retorno);
        }
    }
}
