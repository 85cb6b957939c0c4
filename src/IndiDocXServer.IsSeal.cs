/*
 * Scans every shape in the active Word document, reached through a late-bound object, and returns
 * true when a shape's OLE class type matches one of the marker strings, logging the start of the
 * check and its result.
 */
using System;
using System.Net.Sockets;
using System.Windows.Forms;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Web;
using System.Security.Cryptography;
using Newtonsoft.Json;

using Renci.SshNet;
using Renci.SshNet.Sftp;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.AccessControl;

namespace SelreTo
{
    public partial class IndiDocXServer : Form
    {

        #region 公章安正通 电子印章 检测
        //公章安正通 电子印章 检测
        public static Boolean IsSeal(dynamic word)
        {
            m_CreateDebugLogTxt("开始检测是否存在（安正通 点聚）电子印章",true);
            bool blnIsCheck = false;
            //尝试通过代码调用 检测文档印章头部信息
            var shapes = word.ActiveDocument.Shapes;
            int shapeCount = shapes.count;
            // Word shape collections are 1-based, so the loop runs from 1 to the count inclusive;
            // with no shapes the loop is skipped and false is returned.
            for (int i = 1; i <= shapeCount; ++i)
            {
                string pk = word.ActiveDocument.Shapes[i].name;
                // Shapes with names of six characters or fewer are skipped without reading their
                // OLEFormat.
                if (pk.Length > 6)
                {//判断对象名称长度
                    var oleFormat = word.ActiveDocument.Shapes[i].OLEFormat;
                    if (oleFormat != null)
                    {
                        //读取印章类型                           
                        string sprgid = word.ActiveDocument.Shapes[i].OLEFormat.ClassType;
                        // Uppercasing makes the substring tests case-insensitive, so a class type
                        // containing "azt" still matches "AZT".
                        sprgid = sprgid.ToUpper();
                        if (sprgid.Contains("UTC") || sprgid.Contains("AZT"))
                        {
                            blnIsCheck = true;
                            break;
                        }
                        // "DES" counts only when the shape exceeds 100 in both width and height; a
                        // 120 by 80 shape is rejected.
                        if (sprgid.Contains("DES") && word.ActiveDocument.Shapes[i].Width > 100 && word.ActiveDocument.Shapes[i].Height > 100)
                        {
                            blnIsCheck = true;
                            break;
                        }
                    }
                }
            }
            m_CreateDebugLogTxt("检测结束 结果为："+blnIsCheck,true);
            return blnIsCheck;
        }
        #endregion



    }
}
