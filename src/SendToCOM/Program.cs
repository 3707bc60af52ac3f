using System;

namespace SendToCOM
{
    internal static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [MTAThread]
        static void Main()
        {
            // Runs the form until it closes, then the process exits.
            System.Windows.Forms.Application.Run(new frmSendToCOM());
        }
    }
}
