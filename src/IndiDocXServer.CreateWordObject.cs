/*
 * Starts a Word automation instance through COM by its ProgID, reads its version and user name,
 * turns off reading mode and logs the steps. Both overloads follow this path and differ only in
 * how a failure is reported. The caller gets the dynamic instance, or null when it could not be
 * created.
 */
using System;
using System.Windows.Forms;
using System.Web;
using System.Net.Sockets;
using NetCoreServer;
using System.Net.NetworkInformation;

namespace SelreTo
{
    public partial class IndiDocXServer : Form
    {
        /// <summary>
        /// A failure here is reported in a message box owned by ForegroundWindow.Instance, not in
        /// the log.
        /// </summary>
        static object CreateWordObject(ControlObject co)
        {
            dynamic word = null;
            try
            {
                //当word==null时，启动word进行引擎服务初始化
                if (word == null)
                {
                    m_CreateTimeLogTxt("开始启动word进程", true);
                    //启动word进程.
                    word = Activator.CreateInstance(Type.GetTypeFromProgID("Word.Application"));
                    //获取当前word的实例化环境信息并输出到LOG
                    string word_Version = word.Version;
                    string user_Name = word.UserName;
                    // Turning off reading mode is optional: if it throws, the failure is only
                    // logged and start-up continues.
                    try
                    {
                        //预设非阅读视图
                        word.Options.AllowReadingMode = false;
                    } catch { m_CreateTimeLogTxt("设置非阅读视图", true); }
                    m_CreateTimeLogTxt("启动的word版本为:" + word_Version + "!!=" + word.Caption + "__当前用户名为：" + user_Name);
                }
            }
            catch
            {
                MessageBox.Show(ForegroundWindow.Instance, "检测到当前机器Office环境已损坏！操作无法继续！请卸载后安装正版Office！");
            }
            // If Word was created but a later property read threw, the catch still returns that
            // instance; only a failed CreateInstance gives null.
            return word;
        }
        //预启动
        static object CreateWordObject()
        {
            dynamic word = null;
            try
            {
                //当word==null时，启动word进行引擎服务初始化
                if (word == null)
                {
                    m_CreateTimeLogTxt("开始预启动word进程", true);
                    //启动word进程.
                    word = Activator.CreateInstance(Type.GetTypeFromProgID("Word.Application"));
                    //获取当前word的实例化环境信息
                    string word_Version = word.Version;
                    string user_Name = word.UserName;
                    try
                    {
                        //预设非阅读视图
                        word.Options.AllowReadingMode = false;
                    }
                    catch { m_CreateTimeLogTxt("设置非阅读视图", true); }
                    m_CreateTimeLogTxt("结束预启动word进程", true);
                }
            }
            catch (Exception EX)
            {
                // Here a failure goes to the debug log with message, source and stack trace, and
                // no dialog is shown.
                m_CreateDebugLogTxt("检测到当前机器Office环境已损坏！操作无法继续！请卸载后安装正版Office！=" + EX.Message + EX.Source + EX.StackTrace, true);
            }
            return word;
        }
    }
}
