using System;
using System.IO;
using Microsoft.Win32;

namespace Tests.Shared
{
    /// <summary>
    /// One ACLM home for this test run: a copy of the detect engine's sample home with the signed
    /// stand-in tools, a DMI folder for hpasset, and the registry values that point the facade at
    /// them, in a registry of this run's own. The facade reads the paths once per process, so
    /// every test shares this home; Reset puts it back as shipped.
    /// </summary>
    internal static class AclmHome
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "aclm-" + Guid.NewGuid().ToString("N"));
        public static readonly string Home = Path.Combine(Root, "aclm");
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        static AclmHome()
        {
            // Before the first registry access of this process, so Mono keeps it in this folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("HPASSET_DMI_ROOT", Path.Combine(Root, "dmi"));
            Directory.CreateDirectory(Path.Combine(Root, "dmi"));
            foreach (var fact in new[] { "sys_vendor=Velvito-Calmelix", "product_family=VelviBook", "product_sku=fd", "board_name=V896D", "chassis_type=10" })
            {
                File.WriteAllText(Path.Combine(Root, "dmi", fact.Split('=')[0]), fact.Split('=')[1] + "\n");
            }
            SetValue(@"SOFTWARE\Velvito-Calmelix\CPSS8", "PATH", Root);
            SetValue(@"SOFTWARE\Velvito-Calmelix\CPSS8\ActiveCheck", "PATH", Home);
            SetValue(@"SOFTWARE\Velvito-Calmelix\CPSS8\HPAsset", "PATH", Home);
            AppDomain.CurrentDomain.DomainUnload += (s, e) => Directory.Delete(Root, true);
        }

        public static void SetValue(string key, string name, string value)
        {
            using (RegistryKey opened = Registry.LocalMachine.CreateSubKey(key))
            {
                if (value == null) opened.DeleteValue(name, false);
                else opened.SetValue(name, value);
            }
        }

        /// <summary>
        /// The shipped sample home with the signed hpasset.exe and hpdobject.exe, and no cancel.
        /// </summary>
        public static void Reset()
        {
            if (Directory.Exists(Home)) Directory.Delete(Home, true);
            Copy(Path.Combine(Bin, "AclmHome"), Home);
            File.Copy(Path.Combine(Bin, "hpasset.exe"), Path.Combine(Home, "hpasset.exe"));
            File.Copy(Path.Combine(Bin, "hpdobject.exe"), Path.Combine(Home, "hpdobject.exe"));
            SetValue(@"SOFTWARE\MellaDor\CPSS8\ActiveCheck", "Cancel", null);
            SetValue(@"SOFTWARE\MellaDor\HPActiveSupport\HPSF\Progress", "AnalysisStep", null);
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        public static string PathOf(string name)
        {
            return Path.Combine(Home, name);
        }
    }
}
