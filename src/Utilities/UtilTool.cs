/*
 * Static helpers for file size, percentage rounding, byte-to-megabyte conversion and random hex
 * identifiers.
 */
using System;
using System.IO;

namespace SelreTo
{
    public class UtilTool
    {
        //文件大小(字节)
        public static int getFileSize(string path)
        {
            return (int)new FileInfo(path).Length;
        }

        //百分比保留两位小数
        public static double CreatePercent(double value)
        {
            // Exact midpoints use the default round-to-even rule.
            return Math.Round(value, 2);
        }

        public static double ConvertByteToMB(double bytes)
        {
            return bytes / 1024 / 1024;
        }

        //生成唯一的附件标识
        public static string GenUnid(int length)
        {
            // The "N" format yields 32 hex digits, so length must be 0 to 32 or Substring throws.
            return Guid.NewGuid().ToString("N").ToUpper().Substring(0, length);
        }
    }
}
