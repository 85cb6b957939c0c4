/*
 * Wraps the framework MD5: one overload hashes a byte array, the other hashes an FtpFile's stream
 * in 1 MB chunks and updates the file's progress as it reads.
 */
using System.IO;

namespace SelreTo
{
    //计算MD5，大文件分块计算并更新进度
    public class MD5
    {
        public byte[] ComputeHash(byte[] input)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return md5.ComputeHash(input);
            }
        }

        public byte[] ComputeHash(FtpFile file)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                FileStream fs = file.FileStream;
                long total = fs.Length;
                long done = 0;
                byte[] buffer = new byte[1024 * 1024];
                int read;
                // Hashing starts from the beginning whatever earlier reads did, and the stream is
                // left at its end.
                fs.Position = 0;
                file.Md5Percent = 0;
                while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    md5.TransformBlock(buffer, 0, read, null, 0);
                    done += read;
                    // Progress is done/total rounded to two decimals; e.g. 3 MB read of 8 MB gives
                    // 37.5. An empty stream never enters the loop, so total is never a zero
                    // divisor.
                    file.Md5Percent = UtilTool.CreatePercent((double)done / total * 100);
                }
                // The empty final block completes the hash so that md5.Hash can be read.
                md5.TransformFinalBlock(buffer, 0, 0);
                file.Md5Percent = 100;
                return md5.Hash;
            }
        }
    }
}
