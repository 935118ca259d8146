// Stand-in for Windows' regedit.exe (not available off Windows): the two calls RegistryBackup makes,
// "/e file key" to export a key tree to a .reg file and "/s file" to import one, on this machine's
// registry. Like a 64-bit regedit, it reads SOFTWARE\Wow6432Node\ as SOFTWARE\, where a 32-bit
// service's keys sit here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

static class Regedit
{
    const string HEADER = "Windows Registry Editor Version 5.00";
    const string HKLM = "HKEY_LOCAL_MACHINE\\";

    static int Main(string[] args)
    {
        if (args.Length >= 3 && args[0].Equals("/e", StringComparison.OrdinalIgnoreCase))
        {
            return Export(args[1], args[2]);
        }

        if (args.Length >= 2 && args[0].Equals("/s", StringComparison.OrdinalIgnoreCase))
        {
            return Import(args[1]);
        }

        Console.Error.WriteLine("usage: regedit /e file key | /s file");
        return 1;
    }

    /// <summary>
    /// Path below HKEY_LOCAL_MACHINE as this machine keeps it.
    /// </summary>
    static string LocalPath(string name)
    {
        if (!name.StartsWith(HKLM, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Only HKEY_LOCAL_MACHINE is supported: " + name);
        }

        string path = name.Substring(HKLM.Length);
        const string wow = "SOFTWARE\\Wow6432Node\\";
        if (path.StartsWith(wow, StringComparison.OrdinalIgnoreCase))
        {
            path = "SOFTWARE\\" + path.Substring(wow.Length);
        }

        return path;
    }

    static int Export(string file, string name)
    {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(LocalPath(name)))
        {
            if (key == null)
            {
                return 1;
            }

            StringBuilder text = new StringBuilder(HEADER + "\r\n");
            ExportKey(key, name.TrimEnd('\\'), text);
            File.WriteAllText(file, text.ToString(), Encoding.Unicode);
        }

        return 0;
    }

    static void ExportKey(RegistryKey key, string name, StringBuilder text)
    {
        text.Append("\r\n[" + name + "]\r\n");
        foreach (string valueName in key.GetValueNames())
        {
            string quoted = valueName.Length == 0 ? "@" : Quote(valueName);
            object value = key.GetValue(valueName);
            if (key.GetValueKind(valueName) == RegistryValueKind.DWord)
            {
                text.AppendFormat("{0}=dword:{1:x8}\r\n", quoted, (int)value);
            }
            else
            {
                text.AppendFormat("{0}={1}\r\n", quoted, Quote(Convert.ToString(value)));
            }
        }

        foreach (string subKeyName in key.GetSubKeyNames())
        {
            using (RegistryKey subKey = key.OpenSubKey(subKeyName))
            {
                ExportKey(subKey, name + "\\" + subKeyName, text);
            }
        }
    }

    static string Quote(string text)
    {
        return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    static string Unquote(string text, ref int index)
    {
        StringBuilder result = new StringBuilder();
        for (index++; text[index] != '"'; index++)
        {
            if (text[index] == '\\')
            {
                index++;
            }

            result.Append(text[index]);
        }

        index++;
        return result.ToString();
    }

    static int Import(string file)
    {
        RegistryKey key = null;
        try
        {
            foreach (string rawLine in File.ReadAllLines(file))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("["))
                {
                    if (key != null)
                    {
                        key.Close();
                    }

                    key = Registry.LocalMachine.CreateSubKey(LocalPath(line.Substring(1, line.Length - 2)));
                }
                else if (key != null && (line.StartsWith("\"") || line.StartsWith("@")))
                {
                    int index = 0;
                    string valueName = line[0] == '@' ? string.Empty : Unquote(line, ref index);
                    string data = line.Substring(line[0] == '@' ? 2 : index + 1);
                    if (data.StartsWith("dword:"))
                    {
                        key.SetValue(valueName, unchecked((int)Convert.ToUInt32(data.Substring(6), 16)), RegistryValueKind.DWord);
                    }
                    else
                    {
                        index = 0;
                        key.SetValue(valueName, Unquote(data, ref index), RegistryValueKind.String);
                    }
                }
            }
        }
        finally
        {
            if (key != null)
            {
                key.Close();
            }
        }

        return 0;
    }
}
