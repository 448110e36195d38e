using System;
using System.Collections.Generic;
using System.IO;

using Eldelin;

namespace Example
{
    /// <summary>
    /// Reads tag lines KEY=VALUE from the arguments (or from the file named by a single argument that
    /// has no '='), builds MusicTags from them and prints the parsed tags and the title's sort key.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            IEnumerable<string> lines = args;
            if (args.Length == 1 && !args[0].Contains("=") && File.Exists(args[0]))
            {
                lines = File.ReadAllLines(args[0]);
            }

            var tags = new List<KeyValuePair<string, string>>();
            foreach (var line in lines)
            {
                int eq = line.IndexOf('=');
                if (eq <= 0)
                {
                    Console.Error.WriteLine("skipped (not KEY=VALUE): " + line);
                    continue;
                }
                tags.Add(new KeyValuePair<string, string>(line.Substring(0, eq), line.Substring(eq + 1)));
            }

            var parsed = new MusicTags(tags);
            Console.Write(parsed.ToString());
            Console.WriteLine("sort key of the title: " + KeyNameHelper.DefaultSortKey(parsed.Title ?? ""));
            return 0;
        }
    }
}
