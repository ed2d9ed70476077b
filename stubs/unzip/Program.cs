/*
 * Stand-in for the unzip.exe the updater keeps beside itself (it runs `unzip.exe -qq <zip> -d
 * <dir>`). Extracts every entry of the archive under the folder with System.IO.Compression,
 * overwriting files, with backslashes in names and in the folder read as folder separators.
 * Exit code 0 on success, 9 when the archive is missing, 3 when it cannot be read, 10 for a
 * wrong command line.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Unzip
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string zip = null, dir = ".";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-d" && i + 1 < args.Length) dir = args[++i];
                else if (!args[i].StartsWith("-")) zip = args[i];
            }
            if (zip == null) return 10;
            zip = zip.Replace('\\', '/');
            dir = Path.GetFullPath(dir.Replace('\\', '/'));
            if (!File.Exists(zip)) return 9;
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(zip))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string target = Path.GetFullPath(Path.Combine(dir, entry.FullName.Replace('\\', '/')));
                        if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("unzip: " + ex.Message);
                return 3;
            }
        }
    }
}
