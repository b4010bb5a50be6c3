// Stand-in for the management console (a host program, not rebuilt) and its setup. It registers a
// console install for a run, as the console's setup does: the value "UI Installation Directory"
// under HKEY_LOCAL_MACHINE\Software\Microsoft\ConfigMgr10\Setup (Mono's registry), naming a
// folder on this machine, where the console reads its actions. And it runs an extension's
// installers as setup runs them, with the assembly's path in their context: Mono's installutil
// hands an installer no context and calls Install for /u too.
//   mono SccmConsole.exe register FOLDER | unregister | install ASSEMBLY | uninstall ASSEMBLY
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

static class SccmConsole
{
    const string SetupKey = "Software\\Microsoft\\ConfigMgr10\\Setup";

    static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "register")
        {
            string folder = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(folder);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SetupKey))
                key.SetValue("UI Installation Directory", folder);
            Console.WriteLine("The console is registered in " + folder);
            return 0;
        }
        if (args.Length == 1 && args[0] == "unregister")
        {
            Registry.LocalMachine.DeleteSubKeyTree("Software\\Microsoft\\ConfigMgr10", false);
            Console.WriteLine("No console is registered");
            return 0;
        }
        if (args.Length == 2 && (args[0] == "install" || args[0] == "uninstall"))
        {
            string path = Path.GetFullPath(args[1]);
            foreach (Type type in Assembly.LoadFrom(path).GetTypes())
            {
                RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (!typeof(Installer).IsAssignableFrom(type) || run == null || !run.RunInstaller)
                    continue;
                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = new InstallContext();
                installer.Context.Parameters["assemblypath"] = path;
                try
                {
                    if (args[0] == "install")
                        installer.Install(new Hashtable());
                    else
                        installer.Uninstall(new Hashtable());
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(type + ": " + e.Message);
                    return 1;
                }
                Console.WriteLine(type + ": " + args[0] + " done");
            }
            return 0;
        }
        Console.Error.WriteLine("use: SccmConsole.exe register FOLDER | unregister | install ASSEMBLY | uninstall ASSEMBLY");
        return 2;
    }
}
