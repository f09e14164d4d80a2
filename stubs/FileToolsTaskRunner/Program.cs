// Stand-in for Navisworks' batch utility (FileToolsTaskRunner.exe): reads the input list (one file a line) and writes,
// for each input, a Navisworks document <name>.nwd into the output folder (/od), or appends them all into one file
// (/of). A document lists each file it holds: its name, its size in bytes and the SHA-256 of its content. /over lets
// an existing output be overwritten; /log names the log file. An input that is missing is logged, and the run ends
// with code 1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace FileToolsTaskRunner
{
    public static class Program
    {
        // FileToolsTaskRunner.exe /i list.txt (/od folder | /of file) [/over] [/log log.txt]
        public static int Main(string[] args)
        {
            string list = null, outputFolder = null, outputFile = null, logFile = null;
            bool overwrite = false;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i].ToLowerInvariant())
                {
                    case "/i": list = value; i++; break;
                    case "/od": outputFolder = value; i++; break;
                    case "/of": outputFile = value; i++; break;
                    case "/log": logFile = value; i++; break;
                    case "/over": overwrite = true; break;
                }
            }
            if (list == null || (outputFolder == null && outputFile == null))
            {
                Console.Error.WriteLine("usage: FileToolsTaskRunner.exe /i list.txt (/od folder | /of file) [/over] [/log log.txt]");
                return 2;
            }

            var log = new List<string>();
            bool failed = false;
            var inputs = File.ReadAllLines(list).Where(l => l.Trim().Length > 0).Select(l => l.Trim()).ToList();
            var documents = new Dictionary<string, List<string>>();
            foreach (string input in inputs)
            {
                if (!File.Exists(input))
                {
                    log.Add("Error: cannot open " + input);
                    failed = true;
                    continue;
                }
                string target = outputFile ?? Path.Combine(outputFolder, Path.GetFileNameWithoutExtension(input) + ".nwd");
                if (!documents.ContainsKey(target))
                    documents[target] = new List<string> { "NWD" };
                documents[target].Add(Path.GetFileName(input) + "\t" + new FileInfo(input).Length + "\t" + sha256(input));
                log.Add("Converted " + input + " to " + target);
            }
            foreach (var document in documents)
            {
                if (File.Exists(document.Key) && !overwrite)
                {
                    log.Add("Error: " + document.Key + " exists");
                    failed = true;
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(document.Key)));
                File.WriteAllLines(document.Key, document.Value);
            }
            log.ForEach(Console.WriteLine);
            if (logFile != null)
                File.WriteAllLines(logFile, log);
            return failed ? 1 : 0;
        }

        private static string sha256(string file)
        {
            using (var hash = SHA256.Create())
            using (var stream = File.OpenRead(file))
                return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
