/*
 * Deletes header shapes, matched by name, from each section of the active Word document in two
 * passes, then saves it; a failure ends only its own pass.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using NetCoreServer;
using Newtonsoft.Json;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace SelreTo
{
    public partial class IndiDocXServer : Form
    {
        
        public static void deleteWaterMark(dynamic word) 
        {
            try
            {
                // Sections count from 1, so section 2 looks for the shape "msoTextEffect2".
                for (int i = 1; i <= word.ActiveDocument.Sections.Count(); i++)
                {
                    word.ActiveDocument.Sections(i).Range.Select();
                    word.ActiveDocument.Sections(i).Headers[1].Range.Borders[-3].LineStyle = 0;
                    word.ActiveWindow.ActivePane.View.SeekView = 9;
                    word.Selection.HeaderFooter.Shapes("msoTextEffect" + i.ToString()).Select();
                    word.Selection.Delete();
                    word.ActiveWindow.ActivePane.View.SeekView = 0;
                }
            }
            catch (Exception)
            {
                // Any failed call skips the rest of this pass, and the view is reset to 0 as it is
                // after each section.
                word.ActiveWindow.ActivePane.View.SeekView = 0;
            }
            
            try
            {
                for (int j = 1; j <= word.ActiveDocument.Sections.Count(); j++)
                {
                    word.ActiveDocument.Sections(j).Range.Select();
                    word.ActiveDocument.Sections(j).Headers[1].Range.Borders[-3].LineStyle = 0;
                    word.ActiveWindow.ActivePane.View.SeekView = 9;
                    // Here the index follows "msoTextEffect1", so section 2 looks for
                    // "msoTextEffect12".
                    word.Selection.HeaderFooter.Shapes("msoTextEffect1" + j.ToString()).Select();
                    word.Selection.Delete();
                    word.ActiveWindow.ActivePane.View.SeekView = 0;
                }
            }
            catch (Exception)
            {
                word.ActiveWindow.ActivePane.View.SeekView = 0;
            }

            // Both passes catch their own exceptions, so this save runs even when one pass stopped
            // early.
            word.NormalTemplate.Saved = true;
            word.ActiveDocument.Save();
        }
    }
}
