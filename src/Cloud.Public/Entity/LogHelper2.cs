/*
 * Appends one tab-separated line per call to Log/yyyyMMdd.log under the application base
 * directory. The line holds the current time, then the caller's fields, with the operation type
 * written as its enum name and the bill date formatted like the time.
 */
using System;
using System.IO;

namespace Cloud.Public.Entity
{
    public enum EnumLogType2
    {
        ChkSure,
        Sure
    }

    /// <summary>
    /// 单据操作日志：每次一行，写入程序目录下 Log 文件夹中当天的日志文件
    /// </summary>
    public static class LogHelper2
    {
        private static readonly object FileLock = new object();

        public static void Add(string userName, int menuId, EnumLogType2 type, string billId, string billCode, DateTime date, string json, string comment)
        {
            DateTime now = DateTime.Now;
            string folder = Path.Combine(AppContext.BaseDirectory, "Log");
            string line = string.Join("\t", now.ToString("yyyy-MM-dd HH:mm:ss"), userName, menuId, type, billId, billCode,
                date.ToString("yyyy-MM-dd HH:mm:ss"), json, comment);
            // The lock keeps appends from threads of this process apart. The file name and the
            // line both use the same now, so a line is never filed under the next day.
            lock (FileLock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, now.ToString("yyyyMMdd") + ".log"), line + Environment.NewLine);
            }
        }
    }
}
