/*
 * Turns Master.config into an ActiveCheckDetection. Each ActiveCheckCycle child of the root
 * becomes a cycle, and its HPAssetRun children become runs in document order. The cycle's first
 * HPDObjectRun child, if any, becomes its issue detection. Every file attribute goes through
 * Resolve, which anchors it to the config's own folder.
 */
using System;
using System.IO;
using System.Xml;
using IXVEVO.ActiveCheckLocalMode.SharedObjects;

namespace IXVEVO.ActiveCheckLocalMode.Ccl
{
    /// <summary>
    /// Reads Master.config:
    /// &lt;ActiveCheckDetection&gt;
    ///   &lt;ActiveCheckCycle Name="..."&gt;
    ///     &lt;HPAssetRun Type="Inventory|Passive" InputINIFile="..." ResultFile="..."/&gt; ...
    ///     &lt;HPDObjectRun InputIssueListFile="..." ResultIssueResultFile="..." Append="true|false"/&gt;
    ///   &lt;/ActiveCheckCycle&gt; ...
    /// &lt;/ActiveCheckDetection&gt;
    /// File paths are relative to the folder of Master.config unless rooted.
    /// </summary>
    public static class ActiveCheckParser
    {
        public static ActiveCheckDetection ParseMasterConfiguration(string path)
        {
            XmlDocument document = new XmlDocument();
            // Stops the load from fetching external DTDs or entities.
            document.XmlResolver = null;
            document.Load(path);
            // This folder is absolute, so relative entries do not depend on the process's current
            // directory.
            string home = Path.GetDirectoryName(Path.GetFullPath(path));

            ActiveCheckDetection detection = new ActiveCheckDetection();
            foreach (XmlElement cycleNode in document.DocumentElement.SelectNodes("ActiveCheckCycle"))
            {
                ActiveCheckCycle cycle = new ActiveCheckCycle { Name = cycleNode.GetAttribute("Name") };
                foreach (XmlElement runNode in cycleNode.SelectNodes("HPAssetRun"))
                {
                    HPAssetRunTypes type;
                    // Type is matched ignoring case, and a missing or unknown name gives Unknown.
                    // A number such as "2" also parses, as that enum value.
                    cycle.HPAssetRunCollection.Add(new HPAssetRun
                    {
                        Type = Enum.TryParse(runNode.GetAttribute("Type"), true, out type) ? type : HPAssetRunTypes.Unknown,
                        InputINIFile = Resolve(home, runNode.GetAttribute("InputINIFile")),
                        ResultFile = Resolve(home, runNode.GetAttribute("ResultFile")),
                    });
                }
                // Only the first HPDObjectRun of a cycle is read.
                XmlElement detectNode = (XmlElement)cycleNode.SelectSingleNode("HPDObjectRun");
                if (detectNode != null)
                {
                    // Append is true only for "true" in any letter case; absent or other text
                    // gives false.
                    cycle.HPDObjectRun = new HPDObjectRunInfo
                    {
                        InputIssueListFile = Resolve(home, detectNode.GetAttribute("InputIssueListFile")),
                        ResultIssueResultFile = Resolve(home, detectNode.GetAttribute("ResultIssueResultFile")),
                        Append = string.Compare(detectNode.GetAttribute("Append"), "true", true) == 0,
                    };
                }
                detection.ActiveCheckCycleCollection.Add(cycle);
            }
            return detection;
        }

        private static string Resolve(string home, string file)
        {
            // GetAttribute returns "" for a missing attribute, and that stays empty to mean no
            // file. Path.Combine keeps a rooted path unchanged, while home C:\Aclm with out\r.xml
            // gives C:\Aclm\out\r.xml.
            return string.IsNullOrEmpty(file) ? string.Empty : Path.Combine(home, file.Replace('\\', Path.DirectorySeparatorChar));
        }
    }
}
