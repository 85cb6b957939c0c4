/*
 * Keeps one process-wide set of paragraph and font format values as static strings, all starting
 * empty. The empty constructor never resets them, so every instance and caller reads and
 * overwrites the same values.
 */
using System.Drawing.Imaging;

using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace SelreTo
{
    public class FormatType
    {
        public FormatType()
        {

        }

        public static string FontName = "";
        public static string FontSize = "";
        public static string Alignment = "";
        public static string OutlineLevel = "";
        public static string FirstLineIndent = "";
        public static string CharacterUnitFirstLineIndent = "";
        public static string LineSpacingRule = "";
        public static string LineSpacing = "";
    }
}
