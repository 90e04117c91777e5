using System;
using System.Windows.Forms;

namespace EmissorNF
{
    /// <summary>
    /// Application entry point; STAThread is required for Windows Forms.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Ponto de entrada principal para o aplicativo.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any form is created, or Windows Forms throws.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new EmissorNF());
        }
    }
}
