// Stand-in for the host program's own part: Rhino loads the plug-in, registers its commands and runs the
// ones typed at its command line. Rhino is not rebuilt; this program does only that.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino.Runtime
{
    public static class Host
    {
        /// <summary>The registered commands, by English name.</summary>
        public static readonly Dictionary<string, Command> Commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Creates the plug-in, calls its OnLoad and registers every command of the assembly.</summary>
        public static LoadReturnCode LoadPlugIn(Assembly assembly)
        {
            var types = assembly.GetTypes().Where(t => !t.IsAbstract).ToList();
            var plugIn = (PlugIn)Activator.CreateInstance(types.Single(t => typeof(PlugIn).IsAssignableFrom(t)));
            string message = null;
            var code = plugIn.OnLoad(ref message);
            RhinoApp.WriteLine($"{assembly.GetName().Name}: {(code == LoadReturnCode.Success ? "loaded" : "failed to load " + message)}");
            if (code != LoadReturnCode.Success) return code;
            foreach (var type in types.Where(t => typeof(Command).IsAssignableFrom(t)))
            {
                var command = (Command)Activator.CreateInstance(type);
                Commands[command.EnglishName] = command;
            }
            return code;
        }

        /// <summary>Runs a command typed at the command line on the active document.</summary>
        public static Result RunCommand(string englishName)
        {
            if (!Commands.TryGetValue(englishName.Trim(), out var command))
            {
                RhinoApp.WriteLine($"Unknown command: {englishName}");
                return Result.Failure;
            }
            try { return command.RunCommand(RhinoDoc.ActiveDoc, RunMode.Interactive); }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"{command.EnglishName}: {ex.GetType().Name}: {ex.Message}");
                return Result.Failure;
            }
        }

        /// <summary>
        /// RhinoCommon.exe &lt;plug-in.dll&gt; [model.3dm]: loads the plug-in with the model (else an empty, unsaved
        /// document) as the active document, then runs each command name read from standard input, one a line,
        /// on the UI thread; the end of input quits.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: RhinoCommon.exe <plug-in.dll> [model.3dm]");
                return 2;
            }
            RhinoDoc.ActiveDoc = args.Length > 1 ? RhinoDoc.OpenHeadless(args[1]) : new RhinoDoc();
            if (RhinoDoc.ActiveDoc == null)
            {
                Console.Error.WriteLine($"could not read {args[1]}");
                return 1;
            }
            if (LoadPlugIn(Assembly.LoadFrom(args[0])) != LoadReturnCode.Success) return 1;

            // One queue of typed lines serves both the command line and a command's own prompts. Lines typed
            // while a command runs wait for it to end.
            var lines = new BlockingCollection<string>();
            RhinoApp.ReadLine = () => lines.TryTake(out var line, Timeout.Infinite) ? line : null;
            var running = false;
            Action pump = () =>
            {
                if (running) return;
                running = true;
                try
                {
                    while (lines.TryTake(out var name))
                        if (name.Trim().Length > 0) RunCommand(name);
                }
                finally { running = false; }
                if (lines.IsCompleted) Application.Exit();
            };
            var ui = new Control();
            ui.CreateControl();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    lines.Add(line);
                    ui.BeginInvoke(pump);
                }
                lines.CompleteAdding();
                ui.BeginInvoke(pump);
            }) { IsBackground = true };
            reader.Start();
            Application.Run();
            return 0;
        }
    }
}
