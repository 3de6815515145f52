/*
 * Static helpers that format sizes and durations and convert times to epoch milliseconds. Others
 * look up ready drives by volume label so a path can be moved onto the drive that currently
 * carries that label.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Management;

namespace StickCloud.Misc
{
    class Misc
    {
        /// <summary>
        /// Uses decimal steps of 1000, not 1024. For example, 1,536,000 with precision 1 gives
        /// 1.5MB. Negative sizes fall into the first branch and print as bytes. The number is
        /// formatted with the current culture.
        /// </summary>
        public static string SizeToString(long size, int precision)
        {
            if (size < 1000)
                return size + "B";
            else if (size < 1000000)
            {
                return Math.Round(((double)size / 1000), precision) + "KB";
            }
            else if (size < 1000000000)
            {
                return Math.Round(((double)size / 1000000), precision) + "MB";
            }
            else if (size < 1000000000000)
            {
                return Math.Round(((double)size / 1000000000), precision) + "GB";
            }
            else if (size < 1000000000000000)
            {
                return Math.Round(((double)size / 1000000000000), precision) + "TB";
            }
            else
            {
                return Math.Round(((double)size / 1000000000000000), precision) + "PB";
            }
        }
        /// <summary>
        /// The milliseconds part is always present. For example, 125,500 gives 2 minutes, 5
        /// seconds and 500 milliseconds, each followed by its caller-supplied unit.
        /// </summary>
        public static string DurationToString(long duration, String milliseconds, String seconds, String minutes)
        {
            // A duration under one second yields only the milliseconds part. Exactly 60,000 gives
            // 1 minute, 0 seconds and 0 milliseconds.
            long minutesInMillis = 60000;
            long secondsInMillis = 1000;
            string r = "";
            if (duration >= minutesInMillis)
            {
                r += (duration / minutesInMillis +  minutes);
            }
            if (duration >= secondsInMillis)
            {
                r += (r.Length > 0 ? " " : "") + ((duration % minutesInMillis) / secondsInMillis + seconds);
            }

            return r + (r.Length > 0 ? " " : "") + (duration % secondsInMillis) + milliseconds;
        }

        public static long DateTimeToMillis(DateTime dt)
        {
            // The epoch has an unspecified Kind and subtraction ignores Kind, so a local time
            // yields local-based milliseconds, unlike CurrentTimeMillis, which uses UTC.
            return Convert.ToInt64(Math.Round((dt - new DateTime(1970, 1, 1)).TotalMilliseconds));
        }
        public static string GetDeviceName(string path)
        {
            try
            {
                // Path.GetPathRoot of a relative path is empty, which makes the DriveInfo
                // constructor throw ArgumentException. A drive that is not ready also gives
                // "Unknown".
                DriveInfo d = new DriveInfo(Path.GetPathRoot(path));
                return d.IsReady ? d.VolumeLabel : "Unknown";
            }
            catch (ArgumentException)
            {
                // So does a path without a drive, as while a folder is being typed.
                return "Unknown";
            }
        }
        /// <summary>
        /// This is true only when exactly one ready drive carries the label.
        /// </summary>
        public static bool IsVolumeAttachedSingle(string volume)
        {
            return DriveInfo.GetDrives().Where(x => x.IsReady && x.VolumeLabel.Equals(volume)).Count() == 1;
        }
        public static bool IsVolumeAttached(string volume)
        {
            return DriveInfo.GetDrives().Where(x => x.IsReady && x.VolumeLabel.Equals(volume)).Count() > 0;
        }
        /// <summary>
        /// The path is returned unchanged when no ready drive carries the label or when its own
        /// root already does. Otherwise the root is swapped for the first matching drive's root;
        /// for example, E:\data\a.txt becomes F:\data\a.txt when only F: carries the label.
        /// </summary>
        public static string GetVolumePath(string path, string volume)
        {
            IEnumerable<DriveInfo> drives = DriveInfo.GetDrives().Where(x => x.IsReady && x.VolumeLabel.Equals(volume));
            if (drives.Count() == 0)
                return path;
            if (drives.Where(x => x.RootDirectory.FullName.Equals(Path.GetPathRoot(path), StringComparison.OrdinalIgnoreCase)).Count() > 0)
                return path;
            return drives.First().RootDirectory.FullName + path.Substring(Path.GetPathRoot(path).Length);
        }
        public static IEnumerable<string> GetVolumeRoots(string volume)
        {
            return DriveInfo.GetDrives().Where(x => x.IsReady && x.VolumeLabel.Equals(volume)).Select(x => x.RootDirectory.FullName);
        }
        /// <summary>
        /// Only the parts after the root are compared, case-sensitively, so C:\x and D:\x are
        /// equal. An invalid path makes GetPathRoot throw ArgumentException and gives false.
        /// </summary>
        public static bool PathEqualsExceptRoot(string path1, string path2)
        {
            try
            {
                string rel1 = path1.Substring(Path.GetPathRoot(path1).Length);
                string rel2 = path2.Substring(Path.GetPathRoot(path2).Length);
                return rel1.Equals(rel2);
            }
            catch (ArgumentException e)
            {
                return false;
            }
        }

        public static long CurrentTimeMillis()
        {
            DateTime start = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Rounds to the nearest millisecond from the Unix epoch in UTC.
            return (long)Math.Round((DateTime.UtcNow - start).TotalMilliseconds, 0);
        }
    }
}
