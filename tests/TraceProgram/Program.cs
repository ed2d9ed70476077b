// Test installer packed into the stand-in server's packages: appends "<its path> <arguments>" to
// the file TRACE_LOG names, then exits with its first argument when that is a number, else with
// TRACE_EXIT_<its file name>, else 0.
using System;
using System.IO;

internal static class Program
{
    private static int Main(string[] args)
    {
        string self = typeof(Program).Assembly.Location;
        string log = Environment.GetEnvironmentVariable("TRACE_LOG");
        if (!string.IsNullOrEmpty(log))
        {
            File.AppendAllText(log, self + " " + string.Join(" ", args) + Environment.NewLine);
        }
        int code;
        if (args.Length > 0 && int.TryParse(args[0], out code)) return code;
        return int.TryParse(Environment.GetEnvironmentVariable("TRACE_EXIT_" + Path.GetFileNameWithoutExtension(self)), out code) ? code : 0;
    }
}
