using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace FaceAgent
{
    static class Program
    {
        /// <summary>
        /// Mensaje unico para despertar la instancia que ya esta corriendo
        /// cuando un segundo lanzamiento (p.ej. el autoinicio del sistema)
        /// intenta arrancar: en vez de cerrarse en silencio, la instancia
        /// ya en ejecucion muestra su ventana (puede estar oculta en tray).
        /// </summary>
        public static readonly int WM_SHOWME =
            NativeMethods.RegisterWindowMessage("DigitalFace.FaceAgent.ShowMe");

        [STAThread]
        static void Main()
        {
            using (var mutex = new Mutex(true, "DigitalFace.FaceAgent", out bool createdNew))
            {
                if (!createdNew)
                {
                    // Ya hay una instancia corriendo: despiertala y salir.
                    NativeMethods.PostMessage(NativeMethods.HWND_BROADCAST, WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new FrmMain());
            }
        }
    }

    internal static class NativeMethods
    {
        [DllImport("user32.dll")]
        public static extern int RegisterWindowMessage(string message);
        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);
        public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);
    }
}
