// Stand-in for Windows' powercfg.exe: the calls Power makes. Settings are kept in a state file, named
// by POWERCFG_STATE_FILE (default: powercfg.state in the temp folder), one "name=value" line each.
//   /hibernate on|off
//   /setacvalueindex SCHEME SUBGROUP SETTING VALUE, /setdcvalueindex ...
//   /setactive SCHEME
//   /query SCHEME SUBGROUP SETTING
// An unset setting reads 0. Errors print a message and exit with a non-zero code, as powercfg does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

static class Powercfg
{
    static readonly string StateFile = Environment.GetEnvironmentVariable("POWERCFG_STATE_FILE")
        ?? Path.Combine(Path.GetTempPath(), "powercfg.state");

    static int Main(string[] args)
    {
        Dictionary<string, string> state = File.Exists(StateFile)
            ? File.ReadAllLines(StateFile).Where(l => l.Contains("=")).ToDictionary(l => l.Split('=')[0], l => l.Split('=')[1])
            : new Dictionary<string, string>();
        string command = args.Length > 0 ? args[0].ToLowerInvariant() : string.Empty;

        if (command == "/hibernate" && args.Length == 2)
        {
            state["HIBERNATE"] = args[1].ToLowerInvariant();
        }
        else if ((command == "/setacvalueindex" || command == "/setdcvalueindex") && args.Length == 5)
        {
            int value;
            if (!int.TryParse(args[4], out value))
            {
                Console.WriteLine("Invalid Parameters -- try \"/?\" for help");
                return 87;
            }

            state[Setting(args, command == "/setacvalueindex" ? "AC" : "DC")] = value.ToString();
        }
        else if (command == "/setactive" && args.Length == 2)
        {
            return 0;
        }
        else if (command == "/query" && args.Length == 4)
        {
            Console.WriteLine("Power Setting GUID: " + args[3]);
            foreach (string current in new[] { "AC", "DC" })
            {
                string value;
                state.TryGetValue(Setting(args, current), out value);
                Console.WriteLine("    Current {0} Power Setting Index: 0x{1:x8}", current, int.Parse(value ?? "0"));
            }

            return 0;
        }
        else
        {
            Console.WriteLine("Invalid Parameters -- try \"/?\" for help");
            return 87;
        }

        File.WriteAllLines(StateFile, state.Select(pair => pair.Key + "=" + pair.Value));
        return 0;
    }

    static string Setting(string[] args, string current)
    {
        return string.Join(" ", args.Skip(1).Take(3)).ToUpperInvariant() + " " + current;
    }
}
