using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Tests
{
    /// <summary>Helpers shared by the EmissorNF tests.</summary>
    static class Apoio
    {
        public const string CNPJ = "11222333000181";

        /// <summary>The folder EmissorNF's code takes as its own: AppDomain.BaseDirectory.</summary>
        public static readonly string Local = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// For EmissorNF's code in this process: it builds its paths as the base folder + name,
        /// and under the test runner that folder has no trailing separator, so its settings,
        /// service addresses and schemas are put where those names lead, and History is emptied.
        /// </summary>
        public static void PrepararLocal()
        {
            string saida = Path.GetDirectoryName(typeof(EmissorNF.GeraXML).Assembly.Location);
            if (saida + Path.DirectorySeparatorChar != Local)
            {
                foreach (string origem in Directory.GetFiles(saida, "*", SearchOption.AllDirectories))
                {
                    string nome = origem.Substring(saida.Length + 1);
                    if (nome.StartsWith("Schemas") || nome == "QuateMex.xml" || nome.EndsWith("WebServices.xml"))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(Local + nome));
                        File.Copy(origem, Local + nome, true);
                    }
                }
            }
            if (Directory.Exists(Local + "History")) Directory.Delete(Local + "History", true);
        }
        public const string Senha = "1234";

        /// <summary>
        /// An A1 certificate made with openssl, in the legacy PKCS#12 encryption Mono reads;
        /// dias 0 gives one that expired in 2020.
        /// </summary>
        public static string Certificado(string arquivo, int dias = 365)
        {
            string pasta = Path.GetDirectoryName(arquivo);
            Directory.CreateDirectory(pasta);
            if (dias > 0)
            {
                Executar("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout chave.pem -out cert.pem -days " + dias + " -subj /CN=LOJA_EXEMPLO:" + CNPJ, pasta);
            }
            else
            {
                // openssl req takes no past dates; openssl ca signs the request itself with them.
                File.WriteAllText(Path.Combine(pasta, "ca.cnf"), "[ca]\ndefault_ca=d\n[d]\ndatabase=index.txt\nnew_certs_dir=.\nserial=serial\ndefault_md=sha256\npolicy=p\n[p]\ncommonName=supplied\n");
                File.WriteAllText(Path.Combine(pasta, "index.txt"), "");
                File.WriteAllText(Path.Combine(pasta, "serial"), "01\n");
                Executar("openssl", "req -new -newkey rsa:2048 -nodes -keyout chave.pem -out pedido.csr -subj /CN=LOJA_EXEMPLO:" + CNPJ, pasta);
                Executar("openssl", "ca -batch -selfsign -config ca.cnf -keyfile chave.pem -in pedido.csr -out cert.pem -startdate 20200101000000Z -enddate 20200201000000Z", pasta);
            }
            Executar("openssl", "pkcs12 -export -in cert.pem -inkey chave.pem -out \"" + arquivo + "\" -passout pass:" + Senha
                + " -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1", pasta);
            return arquivo;
        }

        public static void Executar(string programa, string argumentos, string pasta)
        {
            var info = new ProcessStartInfo(programa, argumentos) { WorkingDirectory = pasta, UseShellExecute = false, RedirectStandardError = true };
            using (Process p = Process.Start(info))
            {
                string erro = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception(programa + " " + argumentos + ": " + erro);
            }
        }

        public static string Ini(string conteudo)
        {
            string arquivo = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ini");
            File.WriteAllText(arquivo, conteudo);
            return arquivo;
        }

        public const string Venda =
            "[Identificacao]\nserie=1\nnNF=123\n" +
            "[Produto001]\ncProd=1\nxProd=CAFE 500G\nNCM=09012100\nqCom=2\nvUnCom=12.50\n" +
            "[Produto002]\ncProd=2\nxProd=ACUCAR 1KG\nNCM=17019900\nqCom=1\nvUnCom=4.99\n" +
            "[Pagamento001]\ntPag=01\nvPag=50.00\n";

        /// <summary>SHA-1 in upper-case hex, as the NFC-e QR code takes it.</summary>
        public static string Sha1(string texto)
        {
            using (SHA1 sha = SHA1.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(texto)).Select(b => b.ToString("X2")));
        }

        /// <summary>Modulo 11 check digit of the access key, weights 2 to 9 from the right.</summary>
        public static int DigitoChave(string chave43)
        {
            int soma = 0;
            for (int i = 0; i < chave43.Length; i++)
                soma += (chave43[chave43.Length - 1 - i] - '0') * (2 + i % 8);
            int resto = soma % 11;
            return resto < 2 ? 0 : 11 - resto;
        }
    }
}
