using System.Collections.Generic;
using System.Windows.Forms;

namespace SelreTo
{
    public partial class IndiDocXServer : Form
    {
        public static void ExecuteOpenFile(ControlObject co, int actionType)
        {
        }

        public static void MergeDOC(string path1, string path2, ControlObject co)
        {
        }

        public static void PageUnmAndWaterMark(ControlObject co, dynamic word)
        {
        }

        public static IList<string> GetPicPath(string html)
        {
            return new List<string>();
        }
    }
}
