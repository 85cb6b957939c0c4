/*
 * Opens and unprotects Word documents through a late-bound Word automation object. UnprotectWord
 * acts on the active document rather than a passed one, so the order of calls decides which
 * document it touches. Failures inside the try blocks are logged, not thrown.
 */
using System;
using System.Windows.Forms;

#pragma warning disable IDE1006 // 命名样式
namespace SelreTo
{
    public partial class IndiDocXServer : Form
    {
        /// <summary>
        /// Returns null if Open fails; if a later view setting fails, the already opened document
        /// is still returned.
        /// </summary>
        private static object OpenWordDocument(string filepath, dynamic word)
        {
            dynamic doc = null;
            try
            {
                m_CreateTimeLogTxt("打开文档路径为：" + filepath, true);
                doc = word.Documents.Open(filepath);
                if (word.Version != "11.0")
                {
                    word.ActiveWindow.View.Type = 3;
                }
                if (doc.ProtectionType < 2)
                {
                    word.ActiveWindow.View.ShowFormatChanges = false;
                }
            }
            catch (System.Exception ex)
            {
                m_CreateDebugLogTxt("OpenWordDocument:" + ex.Message, true);
            }
            return doc;
        }

        //解除保护
        private static void UnprotectWord(dynamic word, string psw)
        {
            m_CreateDebugLogTxt("UnprotectWord before", true);
            // This is read outside the try, so a failure here reaches the caller.
            dynamic document = word.ActiveDocument;
            try
            {
                word.ActiveWindow.View.Type = 3;
                int protectType = document.ProtectionType;
                m_CreateDebugLogTxt("获取的文档保护类型为：" + protectType.ToString(), true);
                if (protectType > -1)
                {
                    // A null or empty psw falls back to a fixed password.
                    document.Unprotect(string.IsNullOrEmpty(psw) ? "<DOCUMENT_PASSWORD>" : psw);
                }
            }
            catch
            {
                // Any failure in the first attempt leads to one retry with a second fixed
                // password.
                try
                {
                    m_CreateDebugLogTxt("点聚", true);
                    document.Unprotect("<FALLBACK_DOCUMENT_PASSWORD>");
                }
                catch (System.Exception ex)
                {
                    // If both attempts fail, Word is made visible and the method still returns
                    // normally.
                    word.Visible = true;
                    m_CreateDebugLogTxt("UnprotectWord解除保护" + ex.Message, true);
                }
            }
            m_CreateDebugLogTxt("UnprotectWord end", true);
        }
    }
}
