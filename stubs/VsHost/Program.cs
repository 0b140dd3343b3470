// Stand-in for Visual Studio, which doesn't run here: it does the host's part and no more. It
// creates the IxreLix package, runs its Initialize as Visual Studio does once it has sited the
// package, finds the two menu commands through the package's IMenuCommandService, and invokes
// them from the lines it reads: configure, toggle, status (the query the menu makes before it is
// shown), quit.
using System;
using System.ComponentModel.Design;
using System.Reflection;
using Microsoft.VisualStudio.Shell;

namespace VsHost
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var package = new IxreLix.IxreLixPackage();
            typeof(Package).GetMethod("Initialize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(package, null);
            var commands = (IMenuCommandService)((IServiceProvider)package).GetService(typeof(IMenuCommandService));
            var commandSet = new Guid("5ef5ee13-b0db-4e51-be18-3c39661709b1");
            MenuCommand configure = commands.FindCommand(new CommandID(commandSet, 0x0100));
            var toggle = (OleMenuCommand)commands.FindCommand(new CommandID(commandSet, 0x0101));

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                switch (line.Trim())
                {
                    case "configure": configure.Invoke(); break;
                    case "toggle": toggle.Invoke(); break;
                    case "status":
                        int status = toggle.OleStatus;
                        Console.WriteLine(toggle.Checked ? "Show inline values: checked" : "Show inline values: not checked");
                        break;
                    default: Console.WriteLine("configure, toggle, status or quit"); break;
                }
            }
        }
    }
}
