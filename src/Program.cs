using System;
using System.Windows.Forms;

namespace controllerGUI
{
    static class Program
    {
        /// <summary>
        /// Gibt den Haupteinstiegspunkt für die Anwendung an.
        /// </summary>
        [STAThread]
        static unsafe void Main()
        {
            // The parameters are never read; 10 is SW_SHOWDEFAULT.
            global::Module.WinMain(null, null, null, 10);
        }
    }
}
