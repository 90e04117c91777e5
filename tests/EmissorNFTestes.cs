using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>EmissorNF's jobs through its API, with the program started as a process.</summary>
    public class EmissorNFTestes
    {
        [Fact]
        public void InicioAtendeAApiEGravaOChecknet()
        {
            using (Emissor emissor = new Emissor().Iniciar())
            {
                Assert.StartsWith("Bem vindo!! API para desenvolvedores", emissor.Enviar(""));
                Assert.Equal("|OK:|0000000|EMISSORNF OK|RETORNO:OK||", emissor.Enviar("|StatusEmissorNF|NFCe||"));
                string checknet = Path.Combine(emissor.Pasta, "Tmp", "checknet.txt");
                for (DateTime limite = DateTime.Now.AddSeconds(20); !File.Exists(checknet) && DateTime.Now < limite; Thread.Sleep(200)) { }
                Assert.Equal("OK:", File.ReadAllText(checknet));
            }
        }
    }
}
