/*
 * Reads and writes Word add-in settings under the current user's registry hive. SetShowFangCun
 * first calls IsRegistryExist to make sure the add-in key already has a LoadBehavior value. It
 * then sets LoadBehavior and, when showing, the ShowButton string on that key. Any failure is only
 * logged.
 */
using Microsoft.Win32;
using System;
using System.Windows.Forms;

namespace SelreTo
{
    public partial class IndiDocXServer : System.Windows.Forms.Form
    {
        /// <summary>
        /// 判断项是否存在
        /// </summary>
        public static bool IsRegistryExist(RegistryKey root, string subkey, string name)
        {
            bool exists = false;
            // The key is opened for writing, and a missing subkey gives null, which leads to the
            // else branch and a false result.
            RegistryKey key = root.OpenSubKey(subkey, true);
            string[] ls;
            if (key != null)
            {
                ls = key.GetValueNames();
                foreach (string item in ls)
                {
                    // This is an exact, case-sensitive string match, so a value name that differs
                    // only in letter case counts as absent.
                    if (item == name)
                    {
                        exists = true;
                        key.Close();
                        return exists;
                    }
                }
                key.Close();
            }
            else
            {
                exists = false;
            }
            return exists;
        }

        /// <summary>
        /// 显示/隐藏标签(允许添加、删除和修改删除线位置)
        /// </summary>
        /// <param name="value">0:隐藏标签 1:显示标签(允许添加、删除和修改删除线位置)</param>
        public static void SetShowFangCun(bool show, string value)
        {
            try
            {
                RegistryKey hklmSftWare = Registry.CurrentUser;
                string subkey = @"Software\Microsoft\Office\Word\Addins\FangCunCorrect";
                // Nothing is written unless LoadBehavior already exists, so this method never
                // creates the add-in key itself.
                if (IsRegistryExist(hklmSftWare, subkey, "LoadBehavior") == true)
                {
                    RegistryKey trxkey = hklmSftWare.OpenSubKey(subkey, true);

                    if (show == true)
                    {
                        // LoadBehavior becomes 3 when showing and 0 when hiding, both stored as
                        // DWORD values.
                        trxkey.SetValue("LoadBehavior", "3", Microsoft.Win32.RegistryValueKind.DWord);
                        if (IsRegistryExist(hklmSftWare, subkey, "ShowButton") == true)
                        {
                            trxkey.SetValue("ShowButton", value, Microsoft.Win32.RegistryValueKind.String);
                        }
                        else
                        {
                            RegistryKey trxsubkey = trxkey.CreateSubKey("ShowButton");
                            trxkey.SetValue("ShowButton", value, Microsoft.Win32.RegistryValueKind.String);
                        }
                    }
                    else
                    {
                        trxkey.SetValue("LoadBehavior", "0", RegistryValueKind.DWord);
                    }
                    trxkey.Close();
                }
            }
            catch
            {
                // Any exception from opening or writing the key is logged here and not rethrown,
                // so the caller sees no failure.
                m_CreateDebugLogTxt("未使用核稿功能！", true);
            }
        }
    }
}
