/*
 * Removes header watermark shapes from every section of the active Word document through
 * late-bound automation, then saves the document. The same loop runs twice with two shape-name
 * patterns, and each pass has its own catch, so a failure in one pass does not skip the other.
 */
using Newtonsoft.Json;
using System;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Web;
using System.Windows.Forms;

namespace SelreTo
{
    public partial class HttpDownloadFile 
    {
        
            public static void deleteWaterMark(dynamic word)
            {


                try
                {
                    // Sections are 1-based. An exception from any section ends this whole pass, so
                    // later sections are not processed by it.
                    for (int i = 1; i <= word.ActiveDocument.Sections.Count(); i++)
                    {
                        word.ActiveDocument.Sections(i).Range.Select();
                        word.ActiveDocument.Sections(i).Headers[1].Range.Borders[-3].LineStyle = 0;
                        word.ActiveWindow.ActivePane.View.SeekView = 9;
                        // The selection must be in the header for Selection.HeaderFooter to
                        // resolve. For section 2 the shape looked up here is named
                        // "msoTextEffect2".
                        word.Selection.HeaderFooter.Shapes("msoTextEffect" + i.ToString()).Select();
                        word.Selection.Delete();
                        word.ActiveWindow.ActivePane.View.SeekView = 0;
                    }
                }
                catch (Exception)
                {
                    // This puts the view back to the main document if the loop failed while the
                    // header was open.
                    word.ActiveWindow.ActivePane.View.SeekView = 0;
                }
                try
                {
                    for (int i = 1; i <= word.ActiveDocument.Sections.Count(); i++)
                    {
                        word.ActiveDocument.Sections(i).Range.Select();
                        word.ActiveDocument.Sections(i).Headers[1].Range.Borders[-3].LineStyle = 0;
                        word.ActiveWindow.ActivePane.View.SeekView = 9;
                        // This pass uses a different name pattern: for section 1 the name is
                        // "msoTextEffect1" followed by "1", giving "msoTextEffect11".
                        word.Selection.HeaderFooter.Shapes("msoTextEffect1" + i.ToString()).Select();
                        word.Selection.Delete();
                        word.ActiveWindow.ActivePane.View.SeekView = 0;
                    }
                }
                catch (Exception)
                {
                    word.ActiveWindow.ActivePane.View.SeekView = 0;
                }
                // Marking the Normal template as saved keeps Word from counting it as changed, so
                // only the active document is written by the Save below.
                word.NormalTemplate.Saved = true;

                word.ActiveDocument.Save();
                
            }
        }
}
