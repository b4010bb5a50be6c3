using System;
using System.IO;
using KVMView.Properties;

namespace KVMView
{
    /// <summary>
    /// The program's own files, in its folder of the user's application data.
    /// </summary>
    internal static class KVMSettings
    {
        internal static string Folder
        {
            get {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KVMView");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>
        /// The certificates trusted for TLS, as PEM; empty at first, when the main window fills it
        /// from the certificate store.
        /// </summary>
        public static string CertificateFile
        {
            get { return Existing("certificates.pem"); }
        }

        /// <summary>The program's own settings file.</summary>
        public static string IniFile
        {
            get { return Existing("kvmview.ini"); }
        }

        public static string HelpFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kvmview.chm"); }
        }

        static string Existing(string name)
        {
            string file = Path.Combine(Folder, name);
            if (!File.Exists(file)) {
                File.WriteAllText(file, string.Empty);
            }
            return file;
        }

        /// <summary>
        /// Puts the saved credentials into Settings.Default, leaving the host of this run as it is.
        /// </summary>
        public static void LoadCredentials()
        {
            Settings saved = new Settings();
            Settings.Default.UserName = saved.UserName;
            Settings.Default.Password = saved.Password;
            Settings.Default.RFBPassword = saved.RFBPassword;
        }
    }
}
