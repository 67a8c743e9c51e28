// Stand-in for InstallUtil: InstallHost [name=value ...] <assembly path> calls Install then Commit on each
// [RunInstaller(true)] type of the assembly, with the name=value arguments as its Context;
// InstallHost /u <assembly path> calls Uninstall instead.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

namespace InstallHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                var assembly = Assembly.LoadFrom(args.Last());
                foreach (var type in assembly.GetTypes().Where(t => t.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true))
                {
                    var installer = (Installer)Activator.CreateInstance(type);
                    installer.Context = new InstallContext(null, args.Where(a => a.Contains("=")).ToArray());
                    if (args.Contains("/u"))
                    {
                        installer.Uninstall(null);
                    }
                    else
                    {
                        var state = new Hashtable();
                        installer.Install(state);
                        installer.Commit(state);
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
