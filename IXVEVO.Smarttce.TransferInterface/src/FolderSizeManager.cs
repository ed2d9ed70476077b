using System;
using System.IO;
using System.Linq;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement;

namespace IXVEVO.Smarttce.TransferInterface
{
    /// <summary>
    /// Manages clean up for a folder with a size limit.
    /// </summary>
    internal class FolderSizeManager
    {
        private static readonly ILog LOG = Logging.GetLogger(typeof(FolderSizeManager));
        
        /// <summary>
        /// Unused in the methods shown.
        /// </summary>
        private const int OFFSET = 0;

        private long _maxSize;
        private DirectoryInfo _folder;

        /// <summary>
        /// Calculates the size of a folder.
        /// </summary>
        /// <returns>Size in bytes.</returns>
        /// <param name="folder">Path of the folder.</param>
        public static long CalculateFolderSize(string folder)
        {
            // Any error, such as a file deleted during the scan, stops the sum and returns the
            // partial total; subfolders are not counted.
            long size = 0;
            try
            {
                if (Directory.Exists(folder))
                {
                    // Add file sizes.
                    foreach (string file in Directory.GetFiles(folder))
                    {
                        if (File.Exists(file))
                        {
                            var fi = new FileInfo(file);
                            size += fi.Length;
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            return size;
        }

        /// <summary>
        /// maxSize is in megabytes; the folder is shrunk right away if it already exceeds the
        /// limit.
        /// </summary>
        public FolderSizeManager(DirectoryInfo folder, int maxSize)
        {
            _folder = folder;
            _maxSize = MegabytesToBytes(maxSize);
            LOG.DebugFormat("Initializing size manager for folder {0} with capacity {1}kb", folder.FullName, _maxSize/1024);

            ShrinkIfNeeded();
        }

        /// <summary>
        /// Makes sure the file can fit and deletes extra files if needed.
        /// </summary>
        /// <param name="file">File the folder needs to fit.</param>
        public void MakeRoomFor(FileInfo file)
        {
            long currentSize = CalculateCurrentSize();
            LOG.DebugFormat("Making room if needed for a {0}kb file. Current capacity: {1}kb/{2}kb", file.Length / 1024, currentSize/1024, _maxSize/1024);

            // Check how much we need to make room
            long missingSpace = file.Length - (_maxSize - currentSize);
            // A file that exactly fills the remaining space (missingSpace 0) fits.
            if (missingSpace <= 0)
            {
                // We have room for this file
                return;
            }

            LOG.DebugFormat("Need an extra {0}kb", missingSpace / 1024);
            // Start deleting older files until we have room
            FileInfo[] orderedFiles = ContainedFiles();
            foreach (FileInfo f in orderedFiles)
            {
                LOG.InfoFormat("Deleting a {0}kb file from {1:dd/MM/yy H:mm:ss} to make room for the new one", f.Length/1024, f.CreationTime);
                missingSpace -= f.Length;
                f.Delete();

                // Check if the space is enough
                if (missingSpace <= 0)
                {
                    // We have room :D
                    return;
                }
            }
        }

        #region Some useful methods

        /// <summary>
        /// Converts a megabytes amount to bytes.
        /// Useful to avoid multiple computations of this.
        /// </summary>
        private long MegabytesToBytes(int megabytes)
        {
            // The long literals keep the multiplication from overflowing int; for example, 500 MB
            // gives 524,288,000 bytes.
            return megabytes * 1024L * 1024L;
        }

        /// <summary>
        /// Calculates the current size of the folder in bytes.
        /// </summary>
        private long CalculateCurrentSize()
        {
            return CalculateFolderSize(_folder.FullName);
        }

        /// <summary>
        /// Contained files in directory.
        /// </summary>
        /// <param name="newerFirst">If <c>true</c> the list will be sorted with newer files first.</param>
        private FileInfo[] ContainedFiles(bool newerFirst = false)
        {
            // Sorted by creation time, so a file copied or moved into the folder carries its
            // creation time here rather than its original one.
            FileInfo[] files = _folder.GetFiles().OrderBy(p => p.CreationTime).ToArray();
            if (newerFirst)
            {
                files = files.Reverse().ToArray();
            }
            return files;
        }

        /// <summary>
        /// Checks current sizw and delete some files if needed.
        /// </summary>
        private void ShrinkIfNeeded()
        {
            // First of check the current size
            long excess = CalculateCurrentSize() - _maxSize;
            // A folder exactly at the limit (excess 0) is within it.
            if (excess <= 0)
            {
                return;
            }
            LOG.WarnFormat("Directory is above current maximum capacity by {0}kb, shrinking it", excess / 1024);

            // Delete the older files because they are potentially already uploaded.
            FileInfo[] files = ContainedFiles();
            foreach (FileInfo file in files)
            {
                // Logged before the check below, so the last logged file may not actually be
                // deleted.
                LOG.InfoFormat("Deleting a {0}kb file from {1:dd/MM/yy H:mm:ss} to be under the limit of {2}kb", file.Length/1024, file.CreationTime, _maxSize/1024);
                if (excess <= 0)
                {
                    return;
                }
                excess -= file.Length;
                file.Delete();
            }
        }

        #endregion

    }
}
