/*
 * Installs and removes an XML action file in the Configuration Manager admin console's extensions
 * folder, so that the console offers a group of actions that launch the executables shipped next
 * to this assembly. Both Install and Uninstall first call OpenSCCMRegKey. That call finds the
 * console's Setup registry key and also sets _sccmNode, the GUID that names the Actions subfolder
 * and picks the XML variant. Install writes the file and Uninstall deletes it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Security;
using System.Text;
using Microsoft.Win32;
using SccmExtention;

namespace SccmExtention
{
    /// <summary>
    /// RunInstaller(true) lets installer tools such as InstallUtil or a setup project's custom
    /// actions find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class Installer1 : Installer
    {
        private IContainer components;
        /// <summary>
        /// Set only by OpenSCCMRegKey, so it must be read only after that call, and only when the
        /// call returned a key.
        /// </summary>
        String _sccmNode;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        public Installer1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Tries each version key in array order, and under each tries the Wow6432Node path before
        /// the native path. It returns the first key found or null, and the caller must close the
        /// key it gets back.
        /// </summary>
        RegistryKey OpenSCCMRegKey()
        {
            RegistryKey regKey = null;
            // openingSCCM 2012
            string[] regVersionKeys = { "ConfigMgr10", "ConfigMgr" };
            // Console UI GUIDS
            string[] regConsoleGuids = { "3fd01cd1-9e01-461e-92cd-94866b8d1f39", "7ba8bf44-2344-4035-bdb4-16630291dcf6" };

            for (int i = 0; i < regVersionKeys.Length; i++)
            {
                string key = String.Format("Software\\Wow6432Node\\Microsoft\\{0}\\Setup", regVersionKeys[i]);
                regKey = Registry.LocalMachine.OpenSubKey(key);
                if (regKey == null)
                {
                    key = String.Format("SOFTWARE\\Microsoft\\{0}\\Setup", regVersionKeys[i]);
                    regKey = Registry.LocalMachine.OpenSubKey(key);
                }
                // Assigned before the null check, so after a failed search it holds the second
                // GUID. Both callers ignore it when the key is null.
                _sccmNode = regConsoleGuids[i];
                if (regKey != null)
                {
                    break;
                }
            }

            return regKey;
        }

        /// <summary>
        /// Any exception is swallowed, so uninstall goes on when the console is missing, the
        /// registry value is absent or the file can't be deleted.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                RegistryKey regKey = OpenSCCMRegKey();
                string sccmPath = null;
                if (regKey != null)
                {
                    sccmPath = (string)regKey.GetValue("UI Installation Directory");
                    string extPath;
                    string relpath = String.Format("XmlStorage\\Extensions\\Actions\\{0}\\IntelvProExt.xml", _sccmNode);
                    extPath = Path.Combine(sccmPath, relpath);
                    regKey.Close();
                    if (File.Exists(extPath))
                    {
                        File.Delete(extPath);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing at all when the "assemblypath" context parameter is missing. Otherwise its
        /// folder is taken as the place where kvmview.exe and AlarmExt.exe live.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            if (Context.Parameters.ContainsKey("assemblypath"))
            {
                string dirpath = Path.GetDirectoryName(Context.Parameters["assemblypath"]);
                string sccmPath;
                RegistryKey regKey = OpenSCCMRegKey();
                if (regKey != null)
                {
                    sccmPath = (string)regKey.GetValue("UI Installation Directory");
                    regKey.Close();
                }
                else
                {
                    // Throwing from Install makes the install fail rather than write a file
                    // nowhere useful.
                    throw new ApplicationException("SCCM Admin UI Installation Directory not found.");
                }

                string relpath = String.Format("XmlStorage\\Extensions\\Actions\\{0}", _sccmNode);
                string extDir = Path.Combine(sccmPath, relpath);

                if (!Directory.Exists(extDir))
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(extDir);
                }
                string extPath = Path.Combine(extDir, "IntelvProExt.xml");

                StringBuilder content = new StringBuilder();
                // Add script action set
                content.Append("<ActionDescription Class=\"Group\" DisplayName=\"Intel vPro\" MnemonicDisplayName=\"Intel vPro\" Description=\"Contains commands for Intel vPro hardware\"");
                // The opening tag is left unclosed on purpose: each branch closes it in its own
                // way. _sccmNode always matches one of the two GUIDs here, because regKey was
                // found, so exactly one branch runs.
                if (_sccmNode == "3fd01cd1-9e01-461e-92cd-94866b8d1f39")
                {
                    // SCCM road map
                    content.Append("><ShowOn><string>DefaultHomeTab</string><string>ContextMenu</string></ShowOn>");
                }
                else if (_sccmNode == "7ba8bf44-2344-4035-bdb4-16630291dcf6")
                {
                    // SCCM 2012
                    content.Append(" SqmDataPoint=\"53\">");
                }

                content.Append("<ActionGroups>");

                // Add script for KVM/serial session
                content.Append("<ActionDescription Class=\"Executable\" DisplayName=\"Start KVM\" MnemonicDisplayName=\"Start KVM\" Description=\"Starts a KVM session with Intel hardware\"");
                if (_sccmNode == "3fd01cd1-9e01-461e-92cd-94866b8d1f39")
                {
                    // SCCM road map
                    content.Append(" RibbonDisplayType=\"TextAndSmallImage\"><ShowOn><string>ContextMenu</string><string>DefaultHomeTab</string></ShowOn>");
                }
                else if (_sccmNode == "7ba8bf44-2344-4035-bdb4-16630291dcf6")
                {
                    // SCCM 2012
                    content.Append(">");
                }

                content.Append("<Executable>");
                content.Append("<FilePath>");
                // Escapes characters such as & or < that may appear in the install path, so the
                // XML stays well formed.
                content.Append(SecurityElement.Escape(Path.Combine(dirpath, "kvmview.exe")));
                content.Append("</FilePath>");
                // The ##SUB:Name## token is written literally; only the file path is escaped.
                content.Append("<Parameters>-host ##SUB:Name## -dns</Parameters>");
                content.Append("</Executable>");
                content.Append("</ActionDescription>");

                // Add script for alarm clock setting
                content.Append("<ActionDescription Class=\"Executable\" DisplayName=\"Set Alarm Clock\" MnemonicDisplayName=\"Set Alarm Clock\" Description=\"Schedules a time for Intel hardware to power on\"");
                if (_sccmNode == "3fd01cd1-9e01-461e-92cd-94866b8d1f39")
                {
                    // SCCM road map
                    content.Append(" RibbonDisplayType=\"TextAndSmallImage\"><ShowOn><string>ContextMenu</string><string>DefaultHomeTab</string></ShowOn>");
                }
                else if (_sccmNode == "7ba8bf44-2344-4035-bdb4-16630291dcf6")
                {
                    // SCCM 2012
                    content.Append(">");
                }

                content.Append("<Executable>");
                content.Append("<FilePath>");
                content.Append(SecurityElement.Escape(Path.Combine(dirpath, "AlarmExt.exe")));
                content.Append("</FilePath>");
                // Same form as the KVM action, but it adds -tls to the arguments.
                content.Append("<Parameters>-host ##SUB:Name## -dns -tls</Parameters>");
                content.Append("</Executable>");
                content.Append("</ActionDescription>");

                content.Append("</ActionGroups>");
                content.Append("</ActionDescription>"); // close group tag

                // Overwrites any existing file, so running the install again replaces the old
                // actions instead of adding to them.
                File.WriteAllText(extPath, content.ToString());
            }
        }
    }
}
