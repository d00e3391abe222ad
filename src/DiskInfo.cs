/*
 * A disk (a mounted drive) with its root folder and free space, as System.IO.DriveInfo reports it.
 */
using System.Collections.Generic;
using System.IO;

namespace ResourceHelperUtil
{
    public class DiskInfo
    {
        private const long GB = 1024 * 1024 * 1024L;

        public string RootPath { get; set; }
        public long FreeSize { get; set; }

        /// <summary>
        /// Lists the ready disks whose free space is at least leastSize.
        /// </summary>
        public static List<DiskInfo> listDiskWithLeastSize(long leastSize)
        {
            List<DiskInfo> ret = new List<DiskInfo>();
            foreach (DriveInfo drive in DriveInfo.GetDrives()) {
                if (drive.IsReady && drive.AvailableFreeSpace >= leastSize) {
                    ret.Add(new DiskInfo { RootPath = drive.RootDirectory.FullName, FreeSize = drive.AvailableFreeSpace });
                }
            }
            return ret;
        }

        /// <summary>
        /// Whole GiB as text, so 10 GiB gives "10".
        /// </summary>
        public static string longSizeToGbStr(long size)
        {
            return (size / GB).ToString();
        }
    }
}
