using System.Runtime.InteropServices;

namespace NorleNix
{
    /// <summary>
    /// Mostra e esconde a barra de tarefas do Windows (janela "Shell_TrayWnd").
    /// </summary>
    public class Taskbar
    {
        [DllImport("user32.dll")]
        private static extern int FindWindow(string className, string windowText);

        [DllImport("user32.dll")]
        private static extern int ShowWindow(int hwnd, int command);

        private const int SW_HIDE = 0;
        private const int SW_SHOW = 1;

        public static void Show()
        {
            // When no taskbar window exists, FindWindow gives 0 and ShowWindow fails; its result
            // is ignored in both methods.
            ShowWindow(FindWindow("Shell_TrayWnd", ""), SW_SHOW);
        }

        public static void Hide()
        {
            ShowWindow(FindWindow("Shell_TrayWnd", ""), SW_HIDE);
        }
    }
}
