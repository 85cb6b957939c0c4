/*
 * Opens a Word document through COM automation and stamps it via PageUnmAndWaterMark. It then
 * lifts any existing protection and, depending on DownloadPermission, either cleans the draft or
 * reapplies a protection mode. The document is saved, and a finally block closes the document,
 * quits Word and forces garbage collection.
 */
using System;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Web;
using NetCoreServer;
using System.Diagnostics;
using Newtonsoft.Json;
using System.Net.Sockets;
using Renci.SshNet;
using System.Security.Policy;
using System.Security.Cryptography;

namespace SelreTo
{
    public partial class IndiDocXServer : System.Windows.Forms.Form
    {
		public static void ChangeProtectStatu(string filepath, string DownloadPermission, ControlObject co)
		{
			dynamic obj = null;
			dynamic wApp = Activator.CreateInstance(Type.GetTypeFromProgID("Word.Application"));

			IndiDocXServer.m_CreateDebugLogTxt(" 修改保护状态 word版本为:" + wApp.Version + "!!=" + wApp.Caption + "__当前用户名为：" + wApp.UserName);

			obj = wApp.Documents.Open(filepath);

			// Print layout (view type 3) is used for every Word version except "11.0".
			if (wApp.Version != "11.0")
			{
				wApp.ActiveWindow.View.Type = 3;
			}

			IndiDocXServer.PageUnmAndWaterMark(co, wApp);

			if (wApp != null)
			{
				wApp.NormalTemplate.Saved = true;

				try
				{

					// A ProtectionType of -1 means unprotected; lifting protection first lets the
					// edits and the new Protect call below succeed.
					if(obj.ProtectionType != -1)
						obj.Unprotect("<document-protection-password>");
					switch (DownloadPermission)
					{
						case "qinggao":
							m_CreateTimeLogTxt("清稿完毕修改模式", true);
							// Errors from removing comments or deleting the watermark are
							// swallowed, so revisions are still accepted.
							try
							{
								
								if (co.DeleteNotation)
								{
									obj.RemoveDocumentInformation(1); //wdRDIComments
								}
								IndiDocXServer.deleteWaterMark(wApp);
							}
							catch (System.Exception)
							{
							}
							wApp.ActiveDocument.AcceptAllRevisions();
							obj.TrackRevisions = false;
							obj.ShowRevisions = true;
                            break;
						case "window":
							// Protection type 2 leaves only form fields editable.
							if(obj.ProtectionType != 2)
								obj.Protect(2, false, "<document-protection-password>");
							break;
						case "true":
							if(obj.ProtectionType != 2)
								obj.Protect(1, false, "<document-protection-password>");
							break;
						case "edit":
							// Protection type 0 allows changes only as tracked revisions.
							if(obj.ProtectionType != 0)
								obj.Protect(0, false, "<document-protection-password>");
							break;
						default:
							
							break;
					}

					// 不需要知道自己有没有修改 因为无论如何都要 save
					obj.Save();
					obj.Saved = true;
				}
				catch (System.Exception ex)
				{
					m_CreateTimeLogTxt("修改保护状态error=" + ex.Message + ex.StackTrace,true);
				}
				finally
				{
					// Marking the normal template saved keeps Word from prompting about it on
					// Quit.
					wApp.NormalTemplate.Saved = true;
					if(obj != null)
					{
						obj.Close();
						obj = null;
					}
					if (wApp != null)
					{
						wApp.Quit();
						wApp = null;
					}

					//处理后要强制清理
					System.GC.Collect();
					// Two collect-and-finalize passes release the COM wrappers so the Word process
					// can exit.
					System.GC.WaitForPendingFinalizers();
					System.GC.Collect();
					System.GC.WaitForPendingFinalizers();
					m_CreateTimeLogTxt("处理完一个下载，触发完成事件", true);
				}
			}
		}
	}
}
