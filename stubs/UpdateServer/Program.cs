// Stand-in for the vendor's update server (PelviMex), which can't be had here. Two verbs:
//   publish: writes the signed documents of the README's "Feed formats" (protected key, master record, application record,
//            rule and billboard masters), the chunked installer, zips and certificate into a folder;
//   serve:   serves that folder over HTTP on 127.0.0.1.
// Its keys (vendor certificate C, document key D) are test keys kept in keys/ beside this file.
using System;
using System.Collections.Generic;

namespace UpdateServer
{
    public static class Program
    {
        private const string Usage =
            "usage:\n" +
            "  UpdateServer.exe publish --out DIR --build ID --new-build ID --os \"Windows  x64\" --langs en[,de]\n" +
            "                           --installer FILE [--patch-name setup.exe] [--chunk-size N]\n" +
            "                           [--rule DLL:CLASS:MESSAGE ...] [--billboard LANG:HTMLFILE ...]\n" +
            "                           [--urgent] [--legacy-key] [--unsigned] [--port 8642] [--launcher FILE]\n" +
            "  UpdateServer.exe serve --root DIR [--port 8642]";

        public static int Main(string[] args)
        {
            try
            {
                if (args.Length == 0)
                {
                    Console.Error.WriteLine(Usage);
                    return 1;
                }

                Dictionary<string, List<string>> options = ParseOptions(args);
                if (args[0] == "publish")
                {
                    Publisher publisher = new Publisher();
                    publisher.OutDir = Required(options, "--out");
                    publisher.Build = Required(options, "--build");
                    publisher.NewBuild = Required(options, "--new-build");
                    publisher.Os = Required(options, "--os");
                    publisher.Languages = Required(options, "--langs");
                    publisher.Installer = Required(options, "--installer");
                    publisher.PatchName = Optional(options, "--patch-name", "setup.exe");
                    publisher.Launcher = Optional(options, "--launcher", null);
                    publisher.ChunkSize = int.Parse(Optional(options, "--chunk-size", "65536"));
                    publisher.Port = int.Parse(Optional(options, "--port", "8642"));
                    publisher.Urgent = options.ContainsKey("--urgent");
                    publisher.LegacyKey = options.ContainsKey("--legacy-key");
                    publisher.Unsigned = options.ContainsKey("--unsigned");
                    publisher.Rules = All(options, "--rule");
                    publisher.Billboards = All(options, "--billboard");
                    publisher.Publish();
                    return 0;
                }
                if (args[0] == "serve")
                {
                    Server server = new Server(Required(options, "--root"), int.Parse(Optional(options, "--port", "8642")));
                    server.Run();
                    return 0;
                }

                Console.Error.WriteLine(Usage);
                return 1;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("error: " + ex.Message);
                Console.Error.WriteLine(ex);
                return 1;
            }
        }

        private static Dictionary<string, List<string>> ParseOptions(string[] args)
        {
            Dictionary<string, List<string>> options = new Dictionary<string, List<string>>();
            for (int i = 1; i < args.Length; i++)
            {
                string name = args[i];
                if (!name.StartsWith("--"))
                {
                    throw new ArgumentException("unexpected argument: " + name);
                }
                if (!options.ContainsKey(name))
                {
                    options[name] = new List<string>();
                }
                bool isFlag = name == "--urgent" || name == "--legacy-key" || name == "--unsigned";
                if (!isFlag)
                {
                    if (i + 1 >= args.Length)
                    {
                        throw new ArgumentException(name + " needs a value");
                    }
                    options[name].Add(args[++i]);
                }
            }
            return options;
        }

        private static string Required(Dictionary<string, List<string>> options, string name)
        {
            if (!options.ContainsKey(name) || options[name].Count == 0)
            {
                throw new ArgumentException(name + " is required");
            }
            return options[name][options[name].Count - 1];
        }

        private static string Optional(Dictionary<string, List<string>> options, string name, string otherwise)
        {
            if (!options.ContainsKey(name) || options[name].Count == 0)
            {
                return otherwise;
            }
            return options[name][options[name].Count - 1];
        }

        private static List<string> All(Dictionary<string, List<string>> options, string name)
        {
            if (!options.ContainsKey(name))
            {
                return new List<string>();
            }
            return options[name];
        }
    }
}
