/*
 * Removes protection from Word's active document through late-bound COM, switching to print layout
 * first and falling back to a second password if any step fails.
 */
using System;

namespace SelreTo
{
    public partial class HttpDownloadFile
    {
        private static void UnprotectWord(dynamic word, string psw)
        {
            dynamic doc           = word.ActiveDocument;

            try
            {
                dynamic wdActiveWindow = word.ActiveWindow;

                wdActiveWindow.View.Type = 3;        //wdPrintView
                int iOpt              = doc.ProtectionType;

                // Word reports -1 (wdNoProtection) for an unprotected document, so only protected
                // documents get unprotected here.
                if (iOpt > -1)
                {
                    doc.Unprotect("<DOCUMENT_PASSWORD_1>");
                }
            }
            catch
            {
                try
                {
                    doc.Unprotect("<DOCUMENT_PASSWORD_2>");
                }
                catch (Exception e)
                {
                    // Word is made visible before rethrowing when the fallback also fails.
                    word.Visible = true;
                    throw e;
                }
            }
        }
    }
}
