/*
 * Static helpers for the IndiDocXServer form that report a drive's type, build numbered copy
 * names, turn "name=value" lists into field maps, and turn Base64 text into PNG files. The two
 * naming methods count matching entries in the '|'-separated list held in
 * co.fileoperation["files"] to pick the next free number. getFieldValue and getTaodaFieldValue
 * both fill and return the shared co.myvaluestaoda map. The first always starts the map fresh,
 * while the second adds to whatever is already there, so calling getFieldValue afterwards discards
 * earlier entries.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using NetCoreServer;
using System.Text;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Linq;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Renci.SshNet;
using System.Security.Cryptography;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Web;

namespace SelreTo
{
    public partial class IndiDocXServer : Form
    {
        /// <summary>
        /// Works out a drive type from the first character of the path. An empty path makes
        /// Substring throw.
        /// </summary>
        public static int ShowDriveType(string filepath)
        {
            // Late-bound COM call through dynamic, so a wrong member name only fails at run time.
            dynamic fso = Activator.CreateInstance(Type.GetTypeFromProgID("Scripting.FileSystemObject"));
            // A path starting with a backslash returns 6 directly and skips the GetDrive lookup.
            if (filepath.Substring(0, 1) == @"\")
                return 6;
            else
                return fso.GetDrive(filepath.Substring(0, 1)).DriveType;
        }
        public static string CreateTrackFileName(string sourcename, ControlObject co)
        {
            // The setting must hold at least one '&' ("prefix&pos"), or the strPositions[1] read
            // below throws IndexOutOfRangeException.
            string[] strPositions = co.DraftNameAndPos.Split(@"&".ToArray());
            StringBuilder sbTrackFile = new StringBuilder();
            String extension = Path.GetExtension(sourcename);
            String newNameWithoutExtension = Path.GetFileNameWithoutExtension(sourcename);
            int fileNameNumber = 1;
            String result = null;
            string allfiles = co.fileoperation["files"];

            // For position "L" the number goes before the name. For example, with "D&L", "a.doc"
            // and files "D1_a.doc|", one entry matches, giving "D2_a.doc".
            if (strPositions[1].Equals("L"))
            {
                foreach (string item in allfiles.Split('|'))
                {
                    if (!string.IsNullOrEmpty(item))
                    {
                        // An entry counts only if it contains both the prefix and "_" plus the
                        // full source name. Any substring match counts, so "XD1_a.doc" also
                        // matches prefix "D".
                        if (item.IndexOf(co.DraftNameAndPos.Split('&')[0]) != -1 && item.IndexOf("_" + sourcename) != -1)
                        {
                            fileNameNumber++;
                        }
                    }
                }
                // The number starts at 1, so the first copy of a file is always numbered 1.
                result = strPositions[0] + fileNameNumber + "_" + sourcename;
            }
            else
            {
                //添加时考虑到已同时添加了署名域和署批域的情况
                foreach (string item in allfiles.Split('|'))
                {
                    if (!string.IsNullOrEmpty(item))
                    {
                        // Here the test is on the base name followed by "_". For example, with
                        // "D&R", "a.doc" and an empty list, the result is "a_R1.doc".
                        if (item.IndexOf(co.DraftNameAndPos.Split('&')[0]) != -1 && item.IndexOf(newNameWithoutExtension+"_") != -1)
                        {
                            fileNameNumber++;
                        }
                    }
                }
                result = newNameWithoutExtension + "_" + strPositions[1] + fileNameNumber + extension;
            }
            return result;
        }
        /// <summary>
        /// Same numbering scheme as CreateTrackFileName, but it reads OriginalNameAndPos instead of
        /// DraftNameAndPos.
        /// </summary>
        public static string CreateOriginalFileName(string sourcename, ControlObject co)
        {
            string[] strPositions = co.OriginalNameAndPos.Split(@"&".ToArray());
            StringBuilder sbOriginalFile = new StringBuilder();
            String extension = Path.GetExtension(sourcename);
            String newNameWithoutExtension = Path.GetFileNameWithoutExtension(sourcename);
            int fileNameNumber = 1;
            String result = null;
            string allfiles = co.fileoperation["files"];

            if (strPositions[1].Equals("L"))
            {
                foreach (string item in allfiles.Split('|'))
                {
                    if (!string.IsNullOrEmpty(item))
                    {
                        // Because both methods match on substrings, entries made by either one can
                        // raise the other's count whenever the prefixes overlap.
                        if (item.IndexOf(co.OriginalNameAndPos.Split('&')[0]) != -1 && item.IndexOf("_" + sourcename) != -1)
                        {
                            fileNameNumber++;
                        }
                    }
                }
                result = strPositions[0] + fileNameNumber + "_" + sourcename;
            }
            else
            {
                //添加时考虑到已同时添加了署名域和署批域的情况
                foreach (string item in allfiles.Split('|'))
                {
                    if (!string.IsNullOrEmpty(item))
                    {
                        if (item.IndexOf(co.OriginalNameAndPos.Split('&')[0]) != -1 && item.IndexOf(newNameWithoutExtension + "_") != -1)
                        {
                            fileNameNumber++;
                        }
                    }
                }
                result = newNameWithoutExtension + "_" + strPositions[1] + fileNameNumber + extension;
            }
            return result;
        }
        /// <summary>
        /// Replaces co.myvaluestaoda with a new map on every call, so values from earlier calls are
        /// lost.
        /// </summary>
        public static Dictionary<string, FieldValue> getFieldValue(string fields, int type, ControlObject co)
        {
            co.myvaluestaoda = new Dictionary<string, FieldValue>();
            string contentfieldname = co.fileoperation["contentfieldname"];
            // With no fields, the map holds only the content field pointing at savepath. If either
            // contentfieldname or savepath is empty, the map comes back empty.
            if (string.IsNullOrEmpty(fields) && !string.IsNullOrEmpty(contentfieldname) && !string.IsNullOrEmpty(co.savepath))
                co.myvaluestaoda.Add(contentfieldname, new FieldValue(0, co.savepath));
            else
            {
                if (!string.IsNullOrEmpty(fields))
                {
                    string[] fieldValues = fields.Split("|".ToCharArray());
                    //本体字段赋值设置
                    string[] result = null;
                    string fieldvalue = "";
                    foreach (string fieldvaluestr in fieldValues)
                    {
                        if (!string.IsNullOrEmpty(fieldvaluestr))
                        {
                            // Only result[0] is used as the key. Splitting on every '=' just tells
                            // whether any value text follows.
                            result = fieldvaluestr.Split("=".ToCharArray());
                            fieldvalue = "";
                            //这是对值非空的处理
                            if (result.Length > 1)
                                fieldvalue = fieldvaluestr.Replace(result[0] + "=", "");
                            //这是对值为空的处理
                            if (string.IsNullOrEmpty(fieldvalue))
                            {
                                // An empty value is stored as a single space, so a field named
                                // with nothing after it is still sent.
                                fieldvalue = " ";
                            }
                            FieldValue fv = new FieldValue(type, fieldvalue);
                            // Dictionary.Add throws ArgumentException on a repeated name,
                            // including a name that equals contentfieldname once it is added
                            // below.
                            co.myvaluestaoda.Add(result[0], fv);
                        }
                    }
                    //临时文件字段赋值
                    if (!string.IsNullOrEmpty(contentfieldname))
                    {
                        // In this branch the content field is added even when savepath is empty.
                        co.myvaluestaoda.Add(contentfieldname, new FieldValue(0, co.savepath));
                    }
                }
            }
            return co.myvaluestaoda;
        }

        /// <summary>
        /// Unlike getFieldValue, this keeps any existing map. A second call with the same names
        /// throws on Add.
        /// </summary>
        public static Dictionary<string, FieldValue> getTaodaFieldValue(string fields, int type, ControlObject co)
        {
            if (co.myvaluestaoda == null) co.myvaluestaoda = new Dictionary<string, FieldValue>();
            string contentfieldname = co.fileoperation["contentfieldname"];
            if (string.IsNullOrEmpty(fields) && !string.IsNullOrEmpty(contentfieldname) && !string.IsNullOrEmpty(co.savepath))
                co.myvaluestaoda.Add(contentfieldname, new FieldValue(0, co.savepath));
            else
            {
                if (!string.IsNullOrEmpty(fields))
                {
                    string[] fieldValues = fields.Split("|".ToCharArray());
                    //本体字段赋值设置
                    string[] result = null;
                    string fieldvalue = "";
                    foreach (string fieldvaluestr in fieldValues)
                    {
                        if (!string.IsNullOrEmpty(fieldvaluestr))
                        {
                            result = fieldvaluestr.Split("=".ToCharArray());
                            fieldvalue = "";
                            //这是对值非空的处理
                            if (result.Length > 1)
                                fieldvalue = fieldvaluestr.Replace(result[0] + "=", "");
                            //这是对值为空的处理
                            if (string.IsNullOrEmpty(fieldvalue))
                            {
                                fieldvalue = " ";
                            }
                            FieldValue fv = new FieldValue(type, fieldvalue);
                            co.myvaluestaoda.Add(result[0], fv);
                        }
                    }
                    //临时文件字段赋值
                    if (!string.IsNullOrEmpty(contentfieldname))
                    {
                        // When fields are given, the content field points at newfilepath. Without
                        // fields, it points at savepath (see the add at 161).
                        co.myvaluestaoda.Add(contentfieldname, new FieldValue(0, co.newfilepath));
                    }
                }
            }
            return co.myvaluestaoda;
        }
        /// <summary>
        /// Cheap checks come before the decode attempt: strings shorter than 50 characters, or
        /// holding any character outside base64chars, are rejected.
        /// </summary>
        public static bool IsBase64(string s)
        {
            if (string.IsNullOrEmpty(s))
                return false;
            else if (s.Length < 50)
                return false;
            else if (s.Any(c => !base64chars.Contains(c)))
                return false;
            else
            {
                try
                {
                    // The decode is the final test; a bad length or bad padding raises
                    // FormatException.
                    byte[] data = Convert.FromBase64String(s);
                    return true;
                }
                catch (FormatException)
                {
                    return false;
                }
            }
        }

        public static string GetFileFromBase64(string base64, ControlObject co)
        {
            // Only the empty string is caught here. A null input reaches FromBase64String, throws
            // ArgumentNullException, and the catch below returns null.
            if (base64==string.Empty)
            {
                return null;
            }
            // The file name comes from the current time in file-time ticks, written to
            // co.temp_dir.
            string pngname= DateTime.Now.ToFileTime().ToString()+".png";
            string pngpath = co.temp_dir + "\\" + pngname;
            // Decoding, reading the image and saving all share one try block. Text that is not
            // Base64, or bytes GDI+ cannot read as an image, both end in null.
            try {


                // Base64 先转换为 Byte字节
                byte[] bytes = Convert.FromBase64String(base64);

                // 再转换为 MemoryStream 可以使用图片文件操作；IO文件操作，结束时释放图片并关闭流
                using (MemoryStream ms = new MemoryStream(bytes))
                using (Bitmap bmp = new Bitmap(ms))
                {
                    // 文件另存为新的图片
                    bmp.Save(pngpath, System.Drawing.Imaging.ImageFormat.Png);
                }
        }
            catch (Exception ex)
            {
                //图片没有写成时不返回路径
                return null;
            }
            // The path is returned only after the PNG has been written. Whatever format the input
            // was in, it is saved as PNG.
            return pngpath;
        }

    }

}
