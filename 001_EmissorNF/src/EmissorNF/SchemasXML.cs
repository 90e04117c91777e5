/*
 * Validates an XML file against one XSD file and reports problems either in message boxes or in
 * the integration log. ValidarXml stores the report type and reads the whole file through a
 * validating reader. The event handler and the XmlException catch both set the instance flag
 * falhou, which the method returns negated and Falhou exposes afterwards.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;

namespace EmissorNF
{
    public class SchemasXML
    {
        private bool falhou;
        /// <summary>
        /// This field is static, so the type set by the latest ValidarXml call on any instance
        /// decides how every handler reports.
        /// </summary>
        public static string TipoMsg = "";

        /// <summary>
        /// Retorna se falhou.
        /// </summary>
        public bool Falhou
        {
            get
            {
                return falhou;
            }
        }

        /// <summary>
        /// Validar o xml através do schema fornecido.
        /// </summary>
        /// <param name="xmlFilename">Diretório do xml a ser validado.</param>
        /// <param name="schemaFilename">Diretório do schema onde será validado o xml.</param>
        /// <param name="Tipo">Tipo 1 EmissorNFe e 2 Integração.</param>
        /// <returns>Retorna true caso o xml seja validado.</returns>
        public bool ValidarXml(string xmlFilename, string schemaFilename, string Tipo)
        {
            TipoMsg = Tipo;

            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ValidationType = System.Xml.ValidationType.Schema;
            XmlSchemaSet sc = new XmlSchemaSet();
            settings.Schemas = sc;
            // A null namespace takes the schema's own targetNamespace; a schema that cannot be
            // loaded throws here, outside the try.
            sc.Add(null, schemaFilename);
            settings.ValidationEventHandler += new ValidationEventHandler(ValidationEventHandler);
            XmlReader velem = XmlReader.Create(xmlFilename, settings);

            falhou = false;
            try
            {
                // Reading every node runs validation over the whole file. With a handler attached,
                // schema errors go to the handler instead of throwing, so only malformed XML
                // reaches the catch.
                while (velem.Read()) { }
            }
            catch (XmlException ex)
            {
                if (TipoMsg == "1")
                {
                    MessageBox.Show("ERRO CRITICO DURANTE A VALIDAÇÃO DO XML: " + ex.Message, "EmissorNF", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    if (TipoMsg == "2")
                    {
                        LogsEmissorNF.GravaLogIntegracao.Log("ERRO CRITICO DURANTE A VALIDAÇÃO DO XML: " + ex.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "IntegracaoEmissorNF");
                    }
                }
                falhou = true;
            }
            finally
            {
                velem.Close();
            }

            return (!falhou);
        }

        /// <summary>
        /// Exibe na tela se ouve algum erro na validação.
        /// </summary>
        private void ValidationEventHandler(object sender, ValidationEventArgs args)
        {
            // Each reported event marks failure, and with type "1" each one opens its own message
            // box.
            falhou = true;
            if (TipoMsg == "1")
            {
                MessageBox.Show("ERROS DA VALIDAÇÃO DO XML: " + args.Message, "EmissorNF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                if (TipoMsg == "2")
                {
                    LogsEmissorNF.GravaLogIntegracao.Log("ERROS DA VALIDAÇÃO DO XML: " + args.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "IntegracaoEmissorNF");
                }
            }
        }
    }
}
