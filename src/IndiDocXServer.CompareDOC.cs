/*
 * Opens two Word documents through late-bound COM automation, removes any protection, and has Word
 * compare the original with the revised file. Word is then shown and, if maximization is
 * requested, its window is brought to the top.
 */
using System.Windows.Forms;
using System.Net.Security;
using NetCoreServer;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Drawing.Printing;
using Renci.SshNet;
using Newtonsoft.Json;
using Microsoft.CSharp;
using System.CodeDom.Compiler;
using System.IO.Compression;
using static SelreTo.IndiDocXServer;

namespace SelreTo 
{
    public partial class IndiDocXServer : Form
    {
        public static void CompareDOC(string path1, string path2, ControlObject co)
        {
            dynamic oWord = null;
            dynamic oDoc = null;
            dynamic oDoc2 = null;

            //Open the original DOCX on which track changes will be highlighted
            oWord = CreateWordObject(co);

            if (oWord != null)
            {
                oDoc = OpenWordDocument(path1, oWord);
                // Uses the document Word made active after opening it, so the protection check and
                // the comparison act on that document.
                oDoc = oWord.ActiveDocument;
                // In Word's object model, -1 means no protection; any other value leads to
                // unprotecting with the configured password.
                if (oDoc.ProtectionType != -1)
                    UnprotectWord(oWord, co.wordpsw);

                //Open the revised DOCX on which track changes will be referred
                oDoc2 = OpenWordDocument(path2, oWord);
                oDoc2 = oWord.ActiveDocument;
                if (oDoc2.ProtectionType != -1)
                    UnprotectWord(oWord, co.wordpsw);
            }
            //word无法启动时已提示，不再比较
            if (oWord == null)
                return;

            //Compare the two documents
            oWord.CompareDocuments(oDoc, oDoc2);
            oWord.Visible = true;

            if (co.IsMaximization)
            {
                // Builds Word's window caption from the first document's name; OpusApp is the
                // class name of Word's main window.
                string s = oDoc.Name + " - Word";
                WindowAction.SetWindowTop(s, "OpusApp");
            }
        }
    }
}
