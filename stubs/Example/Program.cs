// The example: plays AutoCAD's part in running the plug-in, and no more. It loads a BelviLix project
// into the host stand-in, creates the plug-in's extension application, runs the commands named on
// the command line through their CommandMethod attributes, and, when the user closes it, Terminate.
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;
using MagiCom;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example <plug-in dll> <project xml> COMMAND...");
                return 2;
            }

            MagiApplication.Load(args[1]);
            Assembly plugin = Assembly.LoadFrom(args[0]);
            IExtensionApplication application = (IExtensionApplication)Activator.CreateInstance(plugin.GetCustomAttribute<ExtensionApplicationAttribute>().Type);
            application.Initialize();
            Type commandClass = plugin.GetCustomAttribute<CommandClassAttribute>().Type;
            object commands = Activator.CreateInstance(commandClass);
            foreach (string command in args.Skip(2))
            {
                Console.WriteLine("\nCommand: " + command);
                MethodInfo method = commandClass.GetMethods()
                    .Single(candidate => string.Equals(candidate.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName, command, StringComparison.OrdinalIgnoreCase));
                method.Invoke(method.IsStatic ? null : commands, null);
            }

            Console.Write("\nPress Enter to close AutoCAD: ");
            Console.ReadLine();
            application.Terminate();
            return 0;
        }
    }
}
