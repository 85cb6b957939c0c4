/*
 * Reports whether a file can be opened for read and write right now: it opens the file, then
 * closes it at once. Any failure, such as a missing or locked file, returns false.
 */
using System;
using System.IO;
namespace SelreTo
{
    public class FileState
    {
        public static Boolean CheckFileCanOpen(string filepath)
        {
            bool isOpen = false;
            try
            {
                System.IO.FileStream fs = new System.IO.FileStream(filepath, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite);
                fs.Close();
                isOpen = true;
            }
            catch
            {
                isOpen = false;
            }
            return isOpen;
        }
    }
}
