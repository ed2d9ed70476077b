/*
 * Stand-in for the update server's publishing of its catalog package HPSSFConfig.cab, which the
 * updater downloads and reads (UpdateBase.LoadServerConfigFile):
 *   ssfconfig.exe <out.cab> <catalog.xml> ...
 * builds IXVEVO.SSF.Config.dll, holding each catalog's XML raw in a manifest resource
 * IXVEVO.SupportAssistant.<catalog> (the catalog name is the file's name without .xml), and
 * writes it zipped as out.cab. Exit code 0, or 2 for a wrong command line.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using System.Resources;

namespace SsfConfig
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ssfconfig.exe <out.cab> <catalog.xml> ...");
                return 2;
            }
            string dir = Path.Combine(Path.GetTempPath(), "ssfconfig-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("IXVEVO.SSF.Config"), AssemblyBuilderAccess.Save, dir);
                ModuleBuilder module = assembly.DefineDynamicModule("IXVEVO.SSF.Config", "IXVEVO.SSF.Config.dll");
                for (int i = 1; i < args.Length; i++)
                {
                    string name = "IXVEVO.SupportAssistant." + Path.GetFileNameWithoutExtension(args[i]);
                    MemoryStream resources = new MemoryStream();
                    ResourceWriter writer = new ResourceWriter(resources);
                    writer.AddResourceData(name, "text/xml", File.ReadAllBytes(args[i]));
                    writer.Generate();
                    module.DefineManifestResource(name, new MemoryStream(resources.ToArray()), ResourceAttributes.Public);
                }
                assembly.Save("IXVEVO.SSF.Config.dll");
                File.Delete(args[0]);
                using (ZipArchive cab = ZipFile.Open(args[0], ZipArchiveMode.Create))
                {
                    cab.CreateEntryFromFile(Path.Combine(dir, "IXVEVO.SSF.Config.dll"), "IXVEVO.SSF.Config.dll");
                }
                return 0;
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
