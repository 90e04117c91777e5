/*
 * Runs EmissorNF and the tax authority's replacement as separate mono processes for the API tests.
 * Emissor copies the build output into its own temporary folder, where tests may change
 * QuateMex.xml through Configurar before or after Iniciar. Iniciar polls the HTTP port until the
 * welcome banner answers, and Enviar posts command strings. Dispose stops the process and any
 * restarted one still holding the port. SefazSubstituta starts Sefaz.exe on port 8690 and returns
 * once a TCP connection succeeds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using EmissorNF;

namespace Tests
{
    /// <summary>
    /// EmissorNF.exe started as its start command does it (mono, MONO_IOMAP=all), from a copy of
    /// its output folder; the API is reached over HTTP on port 8689.
    /// </summary>
    sealed class Emissor : IDisposable
    {
        /// <summary>
        /// Ends with a separator because every path below is built as Pasta + relative name, and a
        /// new GUID gives each instance a folder of its own.
        /// </summary>
        public readonly string Pasta = Path.Combine(Path.GetTempPath(), "emissornf-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        Process processo;

        /// <summary>A copy of the output, with the tests' A1 certificate as certificado.pfx.</summary>
        public Emissor(bool certificado = true)
        {
            string saida = Path.GetDirectoryName(typeof(GeraXML).Assembly.Location);
            foreach (string origem in Directory.GetFiles(saida, "*", SearchOption.AllDirectories))
            {
                string nome = origem.Substring(saida.Length + 1);
                // Because && binds tighter than ||, the no-subfolder test applies only to .xml
                // names, so the exe, libkernel32.so, top-level XML settings and the whole Schemas
                // tree are copied and nothing else.
                if (nome == "EmissorNF.exe" || nome == "libkernel32.so" || nome.EndsWith(".xml") && !nome.Contains(Path.DirectorySeparatorChar.ToString()) || nome.StartsWith("Schemas"))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Pasta + nome));
                    File.Copy(origem, Pasta + nome);
                }
            }
            if (certificado) File.Copy(Certificado.Value, Pasta + "certificado.pfx");
        }

        /// <summary>
        /// Lazy runs openssl once for the whole run, and its default thread-safe mode keeps
        /// parallel constructors from making two certificates; each instance copies the file, so
        /// deleting the copy in a test touches no other.
        /// </summary>
        public static readonly Lazy<string> Certificado = new Lazy<string>(() =>
            Apoio.Certificado(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "a1.pfx")));

        public Emissor Iniciar()
        {
            var info = new ProcessStartInfo("mono", "EmissorNF.exe") { WorkingDirectory = Pasta, UseShellExecute = false };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            processo = Process.Start(info);
            // Polls every 200 ms; if the process dies at start-up the loop still runs until the 30
            // s limit.
            for (DateTime limite = DateTime.Now.AddSeconds(30); !Atende(); Thread.Sleep(200))
                if (DateTime.Now > limite) throw new TimeoutException("EmissorNF nao atendeu na porta 8689");
            return this;
        }

        public bool Ativo { get { return processo != null && !processo.HasExited; } }

        public string Enviar(string corpo)
        {
            // UTF-8 both ways, so accented sales and settings reach the program and come back
            // intact.
            using (var cliente = new WebClient { Encoding = Encoding.UTF8 })
                return cliente.UploadString("http://127.0.0.1:8689/", corpo);
        }

        public string Configuracao(string tag)
        {
            return System.Xml.Linq.XElement.Load(Pasta + "QuateMex.xml").Element(tag).Value;
        }

        public void Configurar(string tag, string valor)
        {
            // Element(tag) is null for a tag the file lacks, so an unknown tag throws here instead
            // of adding one.
            var xml = System.Xml.Linq.XElement.Load(Pasta + "QuateMex.xml");
            xml.Element(tag).Value = valor;
            xml.Save(Pasta + "QuateMex.xml");
        }

        bool Atende()
        {
            try { return Enviar("").StartsWith("Bem vindo"); }
            catch (WebException) { return false; }
        }

        public void Dispose()
        {
            if (Ativo) processo.Kill();
            // Waiting for the exit means the killed process no longer answers when the loop below
            // probes the port.
            processo?.WaitForExit();
            // A restart leaves a new process on the port.
            for (DateTime limite = DateTime.Now.AddSeconds(10); Atende() && DateTime.Now < limite; Thread.Sleep(200))
                Enviar("|FecharEmissorNF|NFCe||");
        }
    }
}

namespace Tests
{
    /// <summary>The tax authority's replacement (stubs/Sefaz) on port 8690, as the start command runs it.</summary>
    public sealed class SefazSubstituta : IDisposable
    {
        readonly Process processo;

        public SefazSubstituta()
        {
            string saida = Path.GetDirectoryName(typeof(SefazSubstituta).Assembly.Location);
            processo = Process.Start(new ProcessStartInfo("mono", "Sefaz.exe 8690") { WorkingDirectory = saida, UseShellExecute = false, RedirectStandardOutput = true });
            // Retries the TCP connect every 200 ms, and past 20 s the last SocketException is
            // rethrown.
            for (DateTime limite = DateTime.Now.AddSeconds(20); ; Thread.Sleep(200))
            {
                try
                {
                    using (var conexao = new System.Net.Sockets.TcpClient("127.0.0.1", 8690)) break;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    if (DateTime.Now > limite) throw;
                }
            }
        }

        public void Dispose()
        {
            processo.Kill();
            processo.WaitForExit();
        }
    }
}
