using Microsoft.Win32;

namespace VelriFen
{
    class AnalysisSettings
    {
        public string AnalysisFrequency
        {
            get
            {
                // OpenSubKey returns null when the key is missing; the value then reads as null.
                var rk = Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() +"MellaDor\\HPActiveSupport\\HPHC");
                // A missing key or value defaults to "Daily", and an empty one is replaced with
                // "Daily" as well.
                string AnalysisFrequency = (string)rk?.GetValue("Frequency", "Daily");
                rk?.Close();
                if (string.IsNullOrEmpty(AnalysisFrequency))
                {
                    AnalysisFrequency = "Daily";
                }
                return AnalysisFrequency;
            }
        }

        public string AnalysisRunTime
        {
            get
            {
                var rk = Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\HPHC");
                // The run time defaults to "1" when the key or value is missing or empty.
                string AnalysisRunTime = (string)rk?.GetValue("RunTime", "1");
                rk?.Close();
                if (string.IsNullOrEmpty(AnalysisRunTime))
                {
                    AnalysisRunTime = "1";
                }
                return AnalysisRunTime;

            }
        }
    }
}
