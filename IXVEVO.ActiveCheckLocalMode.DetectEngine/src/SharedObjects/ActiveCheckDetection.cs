using System.Collections.Generic;

namespace IXVEVO.ActiveCheckLocalMode.SharedObjects
{
    /// <summary>
    /// What Master.config asks a detection to do: its cycles, run in order.
    /// </summary>
    public class ActiveCheckDetection
    {
        public List<ActiveCheckCycle> ActiveCheckCycleCollection { get; } = new List<ActiveCheckCycle>();
    }

    /// <summary>
    /// One cycle: hpasset inventories, then an optional hpdobject issue detection.
    /// </summary>
    public class ActiveCheckCycle
    {
        public string Name { get; set; }
        public List<HPAssetRun> HPAssetRunCollection { get; } = new List<HPAssetRun>();
        public HPDObjectRunInfo HPDObjectRun { get; set; }
    }

    public enum HPAssetRunTypes
    {
        /// <summary>
        /// A type Master.config names that the engine does not run.
        /// </summary>
        Unknown,
        Passive,
        Inventory
    }

    public class HPAssetRun
    {
        public HPAssetRunTypes Type { get; set; }
        public string InputINIFile { get; set; }
        /// <summary>
        /// Where hpasset writes its lite XML; empty for none.
        /// </summary>
        public string ResultFile { get; set; }
    }

    public class HPDObjectRunInfo
    {
        public string InputIssueListFile { get; set; }
        public string ResultIssueResultFile { get; set; }
        /// <summary>
        /// Adds the issues to the result file instead of replacing it.
        /// </summary>
        public bool Append { get; set; }
    }
}
