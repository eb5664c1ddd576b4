using System;
using System.Windows.Forms;

namespace BRIDARIX
{
    public class startup
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Runs the WinForms message loop until the main form closes.
            Application.Run(new frmMain());
        }
    }
}
