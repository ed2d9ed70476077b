/*
 * Stand-in for the issue-detection tool hpdobject.exe: `/xmlin:"list" /xmlout:"result" [/append]`
 * reads an issue list, <ISSUELIST><ISSUE ID="..." .../>...</ISSUELIST>, and writes every issue it
 * lists as detected: <ISSUERESULT Detected="n"><ISSUE ID="..." .../>...</ISSUERESULT>. With
 * /append the issues are added to an existing result and Detected counts them all. Backslashes in
 * paths are read as folder separators. Exit code 0, or 2 when the issue list cannot be read.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

internal static class Program
{
    private static int Main(string[] args)
    {
        string listFile = Value(args, "/xmlin:"), resultFile = Value(args, "/xmlout:");
        if (listFile == null || resultFile == null || !File.Exists(listFile))
        {
            return 2;
        }
        XElement result = args.Contains("/append") && File.Exists(resultFile) ? XElement.Load(resultFile) : new XElement("ISSUERESULT");
        result.Add(XElement.Load(listFile).Elements("ISSUE"));
        result.SetAttributeValue("Detected", result.Elements("ISSUE").Count());
        result.Save(resultFile);
        return 0;
    }

    private static string Value(string[] args, string name)
    {
        string arg = args.FirstOrDefault(a => a.StartsWith(name));
        return arg == null ? null : arg.Substring(name.Length).Trim('"').Replace('\\', '/');
    }
}
