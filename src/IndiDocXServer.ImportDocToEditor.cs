/*
 * Imports a Word document into the browser editor, either from a file the user picks or from
 * clipboard content pasted into a hidden Word document. Both paths pass a file path to
 * ConvertAndUpdate, and closeSeletProcess is called when a file is rejected, the dialog is
 * cancelled or no Word object is created. The clipboard path records its copy in co.savepath.
 */
using Newtonsoft.Json;
using NetCoreServer;
using System;
using System.IO;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Runtime.Serialization.Json;

namespace SelreTo
{
    public partial class IndiDocXServer : System.Windows.Forms.Form
    {

        //导入文件至浏览器编辑器，显示对话框或者直接将当前文档进行处理

        /// <summary>
        /// 导入Word文档到Word编辑器，这里有一个参数，表示当前是否利用桌面系统打开选择文件对话框
        /// 若不显示，则表示对剪贴板的数据进行处理，可能为WPS、TXT...，主要目的用于格式粘贴
        /// 需要注意的是，这样做会导致文档内部的域值消失，比如序号会消失不见，但并不影响最终效果
        /// </summary>
        public static void ImportDocToEditor(bool showselect, ControlObject co)
        {
            // Declared outside the try so the catch can still quit a Word instance left running
            // after a failed paste or save.
            dynamic wordApp = null, document = null;
            try
            {
                if (showselect)
                {
                    System.Threading.Thread etd = new System.Threading.Thread(() =>
                    {
                        SelectImportFile(co);
                    });
                    // OpenFileDialog needs a single-threaded apartment; the method returns without
                    // waiting for the user's choice.
                    etd.SetApartmentState(System.Threading.ApartmentState.STA);
                    etd.Start();
                }
                else
                {
                    string clipboardtext = System.Windows.Forms.Clipboard.GetText();
                    // A fixed file name under the temp directory is reused, so an earlier copy is
                    // deleted before saving.
                    co.savepath = co.temp_dir + "\\副本文档.doc";
                    if (File.Exists(co.savepath)) File.Delete(co.savepath);
                    wordApp = CreateWordObject(co);
                    if (wordApp != null)
                    {
                        //打开粘贴板上的格式
                        document = wordApp.Documents.Add("Normal", false, 1);
                        // Pastes the clipboard into a new blank document based on the Normal
                        // template.
                        document.Application.Selection.PasteAndFormat(16);
                        document.SaveAs(co.savepath, 0);
                        // Marks the Normal template as unchanged so that quitting Word does not
                        // stop to ask about saving it.
                        wordApp.NormalTemplate.Saved = true;
                        document.close();
                        wordApp.Quit();
                        // The saved copy then follows the same conversion path as a file chosen in
                        // the dialog.
                        ConvertAndUpdate(co.savepath, true, co);
                    }
                    else
                        closeSeletProcess(co, "", "");
                }
            }
            catch (Exception exception)
            {
                getError(exception);
                //粘贴、新建或保存出错时关闭隐藏的word进程，0 = wdDoNotSaveChanges
                if (wordApp != null)
                    wordApp.Quit(0);
            }

        }

        /// <summary>
        /// 选择需要导入的文件
        /// </summary>
        private static void SelectImportFile(ControlObject co)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Multiselect = false;
            ofd.Filter = "Word文件|*.doc;*.docx;*.wps|所有文件(*.*)|*.*";
            if (ofd.ShowDialog(ForegroundWindow.Instance) == DialogResult.OK)
            {
                // Multiselect is off, so this loop runs at most once.
                foreach (var s in ofd.FileNames)
                {
                    FileInfo fileInfo = new FileInfo(s);
                    // A file that cannot be opened is reported with the code WJYJDK and its name
                    // before the message is shown.
                    if (!FileState.CheckFileCanOpen(fileInfo.FullName))
                    {
                        closeSeletProcess(co, "WJYJDK", fileInfo.Name);
                        System.Windows.Forms.MessageBox.Show(ForegroundWindow.Instance, "您选择的文件【" + fileInfo.Name + "】正处于打开状态，请先关闭然后再进行添加操作！");
                    }
                    else
                    {
                        // A zero-byte file is rejected with the code WJDXWL.
                        if (fileInfo.Length == 0)
                        {
                            System.Windows.Forms.MessageBox.Show(ForegroundWindow.Instance, "文件【" + fileInfo.Name + "】：大小为零字节,重新选择！");
                            closeSeletProcess(co, "WJDXWL", fileInfo.Name);
                        }
                        else
                        {
                            ConvertAndUpdate(fileInfo.FullName, true, co);
                        }
                    }
                }
            }
            else
            {
                // Cancelling the dialog reports an empty code and file name.
                closeSeletProcess(co, "", "");
            }
        }
    }
}
