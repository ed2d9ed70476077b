using System;
using System.Collections.Generic;
using System.IO;

namespace IXVEVO.ActiveCheckLocalMode.Ccl
{
    /// <summary>
    /// A run lock on a semaphore file: a byte-range lock on the open file keeps out other
    /// processes, and the table of held files keeps out other callers in this process.
    /// </summary>
    public static class SemHelper
    {
        private static readonly Dictionary<string, FileStream> Held = new Dictionary<string, FileStream>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// True when this caller now holds the lock; false while someone else holds it.
        /// </summary>
        public static bool Lock(string semFile)
        {
            lock (Held)
            {
                if (Held.ContainsKey(semFile))
                {
                    return false;
                }
                FileStream stream = new FileStream(semFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                try
                {
                    stream.Lock(0, 1);
                }
                catch (IOException)
                {
                    stream.Dispose();
                    return false;
                }
                Held[semFile] = stream;
                return true;
            }
        }

        /// <summary>
        /// Releases the lock this process holds on the file; nothing happens when it holds none.
        /// </summary>
        public static void UnLock(string semFile)
        {
            lock (Held)
            {
                FileStream stream;
                if (Held.TryGetValue(semFile, out stream))
                {
                    Held.Remove(semFile);
                    stream.Unlock(0, 1);
                    stream.Dispose();
                }
            }
        }
    }
}
