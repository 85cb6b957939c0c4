/*
 * Removes header shapes and borders from a Word document through late-bound COM automation, as
 * part of the IndiDocXServer form class. The method first works in the current page header view.
 * If any step there throws, it falls back to selecting the whole story. In that fallback, a
 * distinct first-page header is switched off for the edit and restored afterwards. Failures in the
 * fallback are swallowed, so callers get no exception.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Data.SqlClient;



using System.Net.Sockets;

using System.Security.Cryptography;

using System.Runtime.Remoting;

using System.IO.Compression;

using MessageBox = System.Windows.Forms.MessageBox;

using NetCoreServer;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Net.NetworkInformation;
using Renci.SshNet;

namespace SelreTo
{
    using Newtonsoft.Json;

    public partial class IndiDocXServer : Form
    {
        /// <summary>
        /// word is dynamic, so each member is resolved at run time, and a missing member or COM
        /// failure surfaces as an exception handled below.
        /// </summary>
        public static void ClearWaterMark(ControlObject co, dynamic word/*Word.Application document*/)
        {
            try
            {
                // The header view makes the next selection act on header content, so the shape
                // deletion targets the header.
                word.ActiveWindow.ActivePane.View.SeekView = 9;//WdSeekView.wdSeekCurrentPageHeader;
                word.Selection.HeaderFooter.Shapes.SelectAll();
                word.Selection.Delete();
                // Selecting the whole story lets the four border calls clear every side at once.
                word.Selection.WholeStory();
                word.Selection.Borders(-1/*wdBorderTop*/).LineStyle = 0/*wdLineStyleNone*/;
                word.Selection.Borders(-2/*wdBorderLeft*/).LineStyle = 0/*wdLineStyleNone*/;
                word.Selection.Borders(-3/*wdBorderBottom*/).LineStyle = 0/*wdLineStyleNone*/;
                word.Selection.Borders(-4/*wdBorderRight*/).LineStyle = 0/*wdLineStyleNone*/;
            }
            catch (Exception)
            {
                try
                {
                    bool differentFirstPage = false;
                    // Word reports true as -1, so only that value triggers the temporary
                    // switch-off, which is undone after the deletion.
                    if (word.ActiveDocument.PageSetup.DifferentFirstPageHeaderFooter == -1)
                    {
                        word.ActiveDocument.PageSetup.DifferentFirstPageHeaderFooter = 0;
                        word.Selection.WholeStory();
                        word.Selection.Borders(-1/*wdBorderTop*/).LineStyle = 0/*wdLineStyleNone*/;
                        word.Selection.Borders(-2/*wdBorderLeft*/).LineStyle = 0/*wdLineStyleNone*/;
                        word.Selection.Borders(-3/*wdBorderBottom*/).LineStyle = 0/*wdLineStyleNone*/;
                        word.Selection.Borders(-4/*wdBorderRight*/).LineStyle = 0/*wdLineStyleNone*/;
                        differentFirstPage = true;
                    }
                    else
                    {
                        word.Selection.WholeStory();
                        word.Selection.Borders(-1/*wdBorderTop*/).LineStyle = 0/*wdLineStyleNone*/;
                        word.Selection.Borders(-2/*wdBorderLeft*/).LineStyle = 0/*wdLineStyleNone*/;
                        word.Selection.Borders(-3/*wdBorderBottom*/).LineStyle = 0/*wdLineStyleNone*/;
                        word.Selection.Borders(-4/*wdBorderRight*/).LineStyle = 0/*wdLineStyleNone*/;
                    }
                    // Deletes the selection left by either branch once its borders are cleared.
                    word.Selection.Delete();
                    if (differentFirstPage)
                    {
                        word.ActiveDocument.PageSetup.DifferentFirstPageHeaderFooter = -1;
                    }
                }
                catch
                {

                }

            }
        }
    }
}
