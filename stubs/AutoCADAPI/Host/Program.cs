// Stand-in for the CAD drawing program's start (the core console accoreconsole.exe, or the full program with a
// script): opens the drawing, runs the script's lines on it (or loads an add-in and runs one of its typed commands)
// and ends; what it does is written to its output, the program's log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCADHost
{
    public static class Program
    {
        // AcCoreMgd.exe /i drawing.dwg /s script.scr [/product NAME] [/l LANGUAGE]   (the core console)
        // AcCoreMgd.exe "drawing.dwg" /b script.scr /nologo [/product NAME]        (the full program)
        // AcCoreMgd.exe [/i drawing.dwg] add-in.dll COMMAND [answer ...]           (NETLOAD add-in.dll, then COMMAND)
        // Without a drawing, a new one (Drawing1.dwg) is opened.
        public static int Main(string[] args)
        {
            string drawing = null;
            string script = null;
            var rest = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "/i":
                        drawing = i + 1 < args.Length ? args[++i] : null;
                        break;
                    case "/s":
                    case "/b":
                        script = i + 1 < args.Length ? args[++i] : null;
                        break;
                    case "/product":
                    case "/l":
                    case "/p":
                    case "/t":
                        i++; // product, language, profile and template: the stand-in is one plain program
                        break;
                    case "/nologo":
                        break;
                    default:
                        if (drawing == null && script == null && rest.Count == 0 && !args[i].EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                            drawing = args[i];
                        else
                            rest.Add(args[i]);
                        break;
                }
            }

            List<string> lines;
            if (script != null)
            {
                if (!File.Exists(script))
                {
                    Console.WriteLine("Cannot find the script file: " + script);
                    return 1;
                }
                lines = File.ReadAllLines(script).ToList();
                if (rest.Count > 0)
                    Console.WriteLine("Arguments not taken: " + string.Join(" ", rest));
            }
            else if (rest.Count >= 2)
            {
                lines = new List<string> { "NETLOAD", rest[0] }.Concat(rest.Skip(1)).ToList();
            }
            else
            {
                Console.Error.WriteLine("usage: AcCoreMgd.exe /i drawing.dwg /s script.scr | \"drawing.dwg\" /b script.scr | [/i drawing.dwg] add-in.dll COMMAND [answer ...]");
                return 2;
            }

            Document document;
            try
            {
                document = new Document(drawing ?? "Drawing1.dwg", drawing == null);
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is InvalidDataException)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
            Application.DocumentManager.MdiActiveDocument = document;
            Application.SystemVariables["DWGTITLED"] = drawing == null ? 0 : 1;
            Console.WriteLine("Opened " + document.Name);

            var commandLine = new CommandLine(document);
            NativeCommands.Register();
            try
            {
                commandLine.Run(lines);
            }
            finally
            {
                commandLine.Terminate();
            }
            return 0;
        }
    }
}
