using System;
using System.IO;
using System.Linq;

namespace CommonServices
{
    public static class CommonFileSystemUtilities
    {
        /// <summary>
        /// Every FileAttributes flag set at once.
        /// </summary>
        public static readonly FileAttributes FileAttributesAll =
            (FileAttributes)Enum.GetValues(typeof(FileAttributes)).Cast<int>().Aggregate(0, (all, flag) => all | flag);

        /// <summary>
        /// Copies a file without throwing; returns false when the copy failed.
        /// </summary>
        public static bool CopyFileNoEx(string source, string destination, bool overwrite)
        {
            try
            {
                File.Copy(source, destination, overwrite);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
