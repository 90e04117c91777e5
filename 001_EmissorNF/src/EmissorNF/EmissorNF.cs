using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EmissorNF
{
    /// <summary>
    /// Main window: starts the API server (WSServer) and checks the connection every 10 s, writing
    /// the answer ("OK:" or "ERRO:") to Tmp\checknet.txt, which EnviarNF reads in "Automatica".
    /// </summary>
    public class EmissorNF : Form
    {
        private readonly Timer TimerNET = new Timer { Interval = 10000 };

        public EmissorNF()
        {
            Text = "EmissorNF";
            TimerNET.Tick += TimerNET_Tick;
            Load += EmissorNF_Load;
        }

        private void EmissorNF_Load(object sender, EventArgs e)
        {
            WSServer.Conect();
            TimerNET.Start();
            TimerNET_Tick(sender, e);
        }

        private async void TimerNET_Tick(object sender, EventArgs e)
        {
            TimerNET.Stop();
            // The pings block for up to 3 s each, so they run off the window's thread.
            string Retorno = await Task.Run(() => CheckConection.CheckForInternetConnection());
            File.WriteAllText(GetDiretorios.getTmp() + @"\checknet.txt", Retorno);
            LogsEmissorNF.GravaLogNET.Log("VERIFICACAO DE CONEXAO: " + Retorno, "CheckNETEmissorNF");
            TimerNET.Start();
        }
    }
}
