// Stand-in for AutoCAD's command line. AutoCAD is a whole CAD system and is not rebuilt here:
// this loads a plug-in as AutoCAD would, runs its IExtensionApplication's Initialize, reads
// command names from standard input and runs the matching [CommandMethod], answers point prompts
// from the next input line, and runs Terminate at the end of input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace AutoCAD
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono AutoCAD.exe <plug-in.dll>  (commands on standard input)");
                return 2;
            }

            // The plug-in's dependencies load from its own folder, as AutoCAD loads them.
            string plugin = Path.GetFullPath(args[0]);
            string folder = Path.GetDirectoryName(plugin)!;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                string file = Path.Combine(folder, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
            Assembly assembly = Assembly.LoadFrom(plugin);

            Document document = new Document(Console.In, Console.Out);
            Application.DocumentManager.MdiActiveDocument = document;

            Type? appType = assembly.GetCustomAttribute<ExtensionApplicationAttribute>()?.Type;
            IExtensionApplication? app = appType is null ? null : (IExtensionApplication)Activator.CreateInstance(appType);
            app?.Initialize();

            Dictionary<string, MethodInfo> commands = assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                .Select(m => new { Method = m, Command = m.GetCustomAttribute<CommandMethodAttribute>() })
                .Where(c => c.Command is not null)
                .ToDictionary(c => c.Command!.GlobalName.ToUpperInvariant(), c => c.Method);
            // One instance of each command class, as AutoCAD keeps one per document.
            Dictionary<Type, object> instances = new Dictionary<Type, object>();

            while (true)
            {
                document.Editor.WriteMessage("\nCommand: ");
                string? line = Console.In.ReadLine();
                if (line is null) break;
                string name = line.Trim().ToUpperInvariant();
                if (name.Length == 0) continue;
                document.Editor.WriteMessage(name);

                if (!commands.TryGetValue(name, out MethodInfo? method))
                {
                    document.Editor.WriteMessage("\nUnknown command \"" + name + "\".  Press F1 for help.");
                    continue;
                }

                try
                {
                    object? target = null;
                    if (!method.IsStatic && !instances.TryGetValue(method.DeclaringType!, out target))
                        instances.Add(method.DeclaringType!, target = Activator.CreateInstance(method.DeclaringType!));
                    method.Invoke(target, null);
                }
                catch (System.Exception ex)
                {
                    System.Exception error = (ex as TargetInvocationException)?.InnerException ?? ex;
                    document.Editor.WriteMessage("\nUnhandled exception in " + name + ": "
                        + error.GetType().FullName + ": " + error.Message);
                }
            }

            app?.Terminate();
            Console.WriteLine();
            return 0;
        }
    }
}
