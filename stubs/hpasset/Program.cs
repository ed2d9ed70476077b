/*
 * Stand-in for the inventory tool hpasset.exe, which the ACLM facade drives:
 *   /silent /persist /utf8           stays running until a /quit run (or ten minutes);
 *   /silent /quit                    ends the persistent run (through hpasset.quit beside the exe);
 *   /silent /newcycle[:"ini"] [/xmloutlite:"out"]
 *                                    collects this machine's facts and writes them as lite XML,
 *                                    <HPAssetLite><Class><Property>value</Property>...</Class>...,
 *                                    then records the time under
 *                                    HKLM\SOFTWARE\Velvito-Calmelix\CPSS8\HPAsset "timestamp".
 * The facts the facade reads come from the DMI folder HPASSET_DMI_ROOT names (default
 * /sys/class/dmi/id) and the processor's architecture. An ini file's [Classes] section lists the
 * classes a cycle collects; without one, all are collected. Backslashes in paths are read as
 * folder separators.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;

internal static class Program
{
    private static int Main(string[] args)
    {
        string quitFile = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "hpasset.quit");
        if (args.Contains("/quit"))
        {
            File.WriteAllText(quitFile, "quit");
            return 0;
        }
        if (args.Contains("/persist"))
        {
            File.Delete(quitFile);
            for (DateTime end = DateTime.Now.AddMinutes(10); DateTime.Now < end && !File.Exists(quitFile);)
            {
                Thread.Sleep(200);
            }
            File.Delete(quitFile);
            return 0;
        }
        if (!args.Any(a => a.StartsWith("/newcycle")))
        {
            return 1;
        }

        string ini = Value(args, "/newcycle:"), xmlOut = Value(args, "/xmloutlite:");
        List<string> classes = ini == null ? null : File.ReadAllLines(ini).SkipWhile(l => l.Trim() != "[Classes]").Skip(1)
            .Select(l => l.Trim()).TakeWhile(l => !l.StartsWith("[")).Where(l => l.Length > 0 && !l.StartsWith(";")).ToList();
        if (xmlOut != null)
        {
            XElement lite = new XElement("HPAssetLite");
            foreach (var fact in Facts().GroupBy(f => f.Item1).Where(g => classes == null || classes.Contains(g.Key)))
            {
                lite.Add(new XElement(fact.Key, fact.Select(f => new XElement(f.Item2, f.Item3))));
            }
            lite.Save(xmlOut);
        }
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Velvito-Calmelix\CPSS8\HPAsset"))
        {
            key.SetValue("timestamp", DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture));
        }
        return 0;
    }

    private static string Value(string[] args, string name)
    {
        string arg = args.FirstOrDefault(a => a.StartsWith(name));
        return arg == null ? null : arg.Substring(name.Length).Trim('"').Replace('\\', '/');
    }

    private static IEnumerable<Tuple<string, string, string>> Facts()
    {
        string dmi = Environment.GetEnvironmentVariable("HPASSET_DMI_ROOT") ?? "/sys/class/dmi/id";
        Func<string, string> read = name => File.Exists(Path.Combine(dmi, name)) ? File.ReadAllText(Path.Combine(dmi, name)).Trim() : string.Empty;
        yield return Tuple.Create("Win32_ComputerSystem", "Manufacturer", read("sys_vendor"));
        yield return Tuple.Create("HP_ComputerSystem", "Family", read("product_family"));
        yield return Tuple.Create("HP_ComputerSystem", "SystemID", read("product_sku"));
        yield return Tuple.Create("Win32_BaseBoard", "Product", read("board_name"));
        yield return Tuple.Create("Win32_SystemEnclosure", "ChassisTypes", read("chassis_type"));
        yield return Tuple.Create("Win32_Processor", "Architecture", Environment.Is64BitOperatingSystem ? "x64" : "x86");
    }
}
