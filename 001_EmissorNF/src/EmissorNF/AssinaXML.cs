using System;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Net.NetworkInformation;

namespace EmissorNF
{
    public class AssinaXML
    {
        //Verifica Assinatura do XML
        public static bool VerifyXmlFile(string Name, X509Certificate2 Key)
        {
            //Create a new XML document.
            XmlDocument xmlDocument = new XmlDocument();

            //Load the passed XML file using its name.
            xmlDocument.Load(Name);

            // Create a new SignedXml object and pass it
            // the XML document class.
            SignedXml signedXml = new SignedXml(xmlDocument);

            // Find the "Signature" node and create a new
            // XmlNodeList object.
            XmlNodeList nodeList = xmlDocument.GetElementsByTagName("Signature");

            // Load the signature node.
            signedXml.LoadXml((XmlElement)nodeList[0]);

            // Check the signature and return the result.
            return signedXml.CheckSignature(Key.PrivateKey);
        }

        //Assina XML
        public static string Assinar(string nomeXML, string RefUri, string caminhoCertificado, string passwdCertificado)
        {
            // Errors are returned as "|ERRO:||...||" strings and logged rather than thrown to the
            // caller.
            string Retorno = null;
            try
            {
                //Arquivo XML assinado
                XmlDocument xmlDoc = new XmlDocument();

                //Certificado Digital do Cliente
                X509Certificate2 certificado = new X509Certificate2(caminhoCertificado, passwdCertificado);

                // Set before Load, so whitespace from the file is not kept in the tree that gets
                // signed.
                xmlDoc.PreserveWhitespace = false;

                //Verifica se ha uma tag de assinatura
                try
                {
                    // Loaded here, so a missing or malformed file is reported as such and not as a
                    // certificate problem.
                    xmlDoc.Load(nomeXML);
                    // The element named by RefUri must occur exactly once; zero or several matches
                    // are rejected before signing.
                    int n1 = xmlDoc.GetElementsByTagName(RefUri).Count;
                    if (n1 == 0)
                    {
                        Retorno = "|ERRO:||TAG DE ASSINATURA: " + RefUri.Trim() + " INEXISTE||";
                        LogsEmissorNF.GravaLog.Log(Retorno.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "EmissorNF");
                    }
                    else
                    {
                        if (n1 > 1)
                        {
                            Retorno = "|ERRO: ||TAG DE ASSINATURA: " + RefUri.Trim() + " NAO E UNICA||";
                            LogsEmissorNF.GravaLog.Log(Retorno.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "EmissorNF");
                        }
                        else
                        {
                            //Assina     
                            try
                            {
                                //obtem o codigo da chave privada do certificado digital
                                KeyInfo keyInfo = new KeyInfo();
                                keyInfo.AddClause(new KeyInfoX509Data(certificado));

                                SignedXml signedXml = new SignedXml(xmlDoc);
                                signedXml.SigningKey = certificado.PrivateKey;
                                signedXml.KeyInfo = keyInfo;
                                // RSA-SHA1 signature with a SHA-1 digest; the receiving service
                                // validates against these exact algorithm URIs.
                                signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";

                                //carrega arvore de elementos
                                Reference reference = new Reference();
                                reference.DigestMethod = "http://www.w3.org/2000/09/xmldsig#sha1";
                                XmlAttributeCollection _Uri = xmlDoc.GetElementsByTagName(RefUri).Item(0).Attributes;
                                // Only an attribute named exactly "Id" sets the reference; without
                                // one, the Uri stays empty.
                                foreach (XmlAttribute _atributo in _Uri)
                                {
                                    if (_atributo.Name == "Id")
                                    {
                                        reference.Uri = "#" + _atributo.InnerText;
                                        break;
                                    }
                                }
                                // Enveloped transform first, so the Signature node itself is
                                // excluded from the digest, then C14N canonicalization.
                                XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
                                reference.AddTransform(env);
                                XmlDsigC14NTransform c14 = new XmlDsigC14NTransform();
                                reference.AddTransform(c14);

                                signedXml.AddReference(reference);
                                signedXml.KeyInfo = keyInfo;
                                signedXml.ComputeSignature();

                                //obtem xml da assinatura
                                XmlElement xmlDigitalSignature = signedXml.GetXml();
                                // The signature is appended as the last child of the root element,
                                // not inside the referenced element.
                                xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(xmlDigitalSignature, true));

                                //salva o xml assinado
                                xmlDoc.Save(nomeXML);
                                //valida a assinatura gerada
                                bool retornoVerifyXML = AssinaXML.VerifyXmlFile(nomeXML, certificado);
                                if (retornoVerifyXML)
                                {
                                    Retorno = "|OK:|" + nomeXML + "|" + xmlDoc.OuterXml + "||";
                                }
                                else
                                {
                                    Retorno = "|ERRO:||ASSINATURA INVALIDA||";
                                    LogsEmissorNF.GravaLog.Log(Retorno.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "EmissorNF");
                                }
                            }
                            catch (Exception ex)
                            {
                                Retorno = "|ERRO:||ERRO AO ASSINAR DOCUMENTO: " + ex.Message + "||";
                                LogsEmissorNF.GravaLog.Log(Retorno.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "EmissorNF");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Retorno = "|ERRO:||XML MAL FORMATADO: " + ex.Message + "||";
                    LogsEmissorNF.GravaLog.Log(Retorno.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "EmissorNF");
                }
            }
            catch (Exception ex)
            {
                Retorno = "|ERRO:||PROBLEMA AO ACESSAR CERTIFICADO DIGITAL: " + ex.Message + "||";
                LogsEmissorNF.GravaLog.Log(Retorno.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "EmissorNF");
            }
            return Retorno;
        }
    }
}
