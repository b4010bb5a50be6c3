using System;
using System.Windows.Forms;
using Microsoft.Win32;
using SccmExtention;

namespace SccmExtention
{
    /// <summary>
    /// Started by the console's "Set Alarm Clock" action; arguments passed in are not read here.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main() 
        {
            // Must run before any form is created, or visual styles are not applied.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new AlarmForm());
        }
    }
}
