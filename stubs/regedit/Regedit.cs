// Stand-in for Windows' regedit.exe (not available off Windows): the two calls RegistryBackup makes,
// "/e file key" to export a key tree to a .reg file and "/s file" to import one, on this machine's
// registry. SOFTWARE\Wow6432Node reaches the service's keys through the registry's WOW64 alias
// (stubs/wow64-registry.sh), as on Windows.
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

        return name.Substring(HKLM.Length);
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
                // Every non-DWORD value is exported as a plain string. Regedit writes binary,
                // multi-string, expandable and QWORD values as hex(...) data.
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

    /// <summary>
    /// Reads the file as one text: a string value may hold line breaks.
    /// </summary>
    static int Import(string file)
    {
        RegistryKey key = null;
        try
        {
            string text = File.ReadAllText(file);
            for (int index = 0; index < text.Length; index++)
            {
                if (text[index] == '[')
                {
                    if (key != null)
                    {
                        key.Close();
                    }

                    int end = text.IndexOf(']', index);
                    key = Registry.LocalMachine.CreateSubKey(LocalPath(text.Substring(index + 1, end - index - 1)));
                    index = end;
                }
                else if (key != null && (text[index] == '"' || text[index] == '@'))
                {
                    string valueName = text[index] == '@' ? string.Empty : Unquote(text, ref index);
                    index += text[index] == '@' ? 2 : 1;
                    if (string.CompareOrdinal(text, index, "dword:", 0, 6) == 0)
                    {
                        key.SetValue(valueName, unchecked((int)Convert.ToUInt32(text.Substring(index + 6, 8), 16)), RegistryValueKind.DWord);
                        index += 14;
                    }
                    else
                    {
                        // Values come back only as DWORD or string here. Regedit also imports
                        // hex(...) data and deletes keys and values written with a minus.
                        key.SetValue(valueName, Unquote(text, ref index), RegistryValueKind.String);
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
