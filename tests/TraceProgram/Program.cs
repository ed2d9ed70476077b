// Test installer packed into the stand-in server's packages: appends "<its path> <arguments>" to
// the file TRACE_LOG names, sets the registry value TRACE_REG_<its file name> gives as
// "key|name|value" (as an installer would record its version), waits TRACE_SLEEP_<its file name>
// milliseconds, then exits with its first argument when that is a number, else with
// TRACE_EXIT_<its file name>, else 0.
using System;
using System.IO;
using Microsoft.Win32;

internal static class Program
{
    private static int Main(string[] args)
    {
        string self = typeof(Program).Assembly.Location;
        string name = Path.GetFileNameWithoutExtension(self);
        string log = Environment.GetEnvironmentVariable("TRACE_LOG");
        if (!string.IsNullOrEmpty(log))
        {
            File.AppendAllText(log, self + " " + string.Join(" ", args) + Environment.NewLine);
        }
        string[] value = (Environment.GetEnvironmentVariable("TRACE_REG_" + name) ?? string.Empty).Split('|');
        if (value.Length == 3)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(value[0]))
            {
                key.SetValue(value[1], value[2]);
            }
        }
        int code;
        if (int.TryParse(Environment.GetEnvironmentVariable("TRACE_SLEEP_" + name), out code)) System.Threading.Thread.Sleep(code);
        if (args.Length > 0 && int.TryParse(args[0], out code)) return code;
        return int.TryParse(Environment.GetEnvironmentVariable("TRACE_EXIT_" + name), out code) ? code : 0;
    }
}
