using System;
using System.Windows.Forms;
using KVMView.Properties;

namespace KVMView
{
    /// <summary>
    /// Started by the console's "Start KVM" action as kvmview.exe -host NAME -dns, or with no
    /// arguments, when the window asks for the host.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            ReadArguments(args);
            Application.Run(new RemoteSessionForm());
        }

        /// <summary>
        /// -host NAME sets the host for this run; -dns has it looked up to its full DNS name.
        /// </summary>
        internal static void ReadArguments(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals("-host", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    Settings.Default.Host = args[++i];
                }
                else if (args[i].Equals("-dns", StringComparison.OrdinalIgnoreCase))
                {
                    WsmanConfig.UseDns = true;
                }
            }
        }
    }
}
