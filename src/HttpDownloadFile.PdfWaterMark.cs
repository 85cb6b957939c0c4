using System;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using static SelreTo.IndiDocXServer;

namespace SelreTo
{
    public partial class HttpDownloadFile
    {
        //PDF附件加文字水印(字体|1|颜色|角度)，然后触发完成事件
        public void AddPDFWaterMark(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(co.watermark))
                {
                    // Only fields 0, 2 and 3 are read. A param with fewer than four fields, or
                    // non-numeric color or angle, throws. The catch below then leaves the file as
                    // downloaded.
                    string[] wp = (string.IsNullOrEmpty(co.watermarkparam) ? "宋体|1|12566463|315" : co.watermarkparam).Split('|');
                    // WINANSI Helvetica is the fallback when the named font is not among the
                    // registered system fonts.
                    BaseFont font = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.WINANSI, BaseFont.NOT_EMBEDDED);
                    FontFactory.RegisterDirectories();
                    if (FontFactory.IsRegistered(wp[0]))
                        font = FontFactory.GetFont(wp[0], BaseFont.IDENTITY_H, BaseFont.EMBEDDED).BaseFont ?? font;
                    //Word的颜色值为 R + G*256 + B*65536
                    int color = Convert.ToInt32(wp[2]);
                    // Example: the default 12566463 is 0xBFBFBF, giving RGB(191, 191, 191).
                    BaseColor fill = new BaseColor(color & 0xFF, (color >> 8) & 0xFF, (color >> 16) & 0xFF);
                    PdfReader reader = new PdfReader(File.ReadAllBytes(path));
                    //先盖到内存里，成功后再写回附件，失败时附件保持下载的内容
                    using (MemoryStream output = new MemoryStream())
                    {
                        PdfStamper stamper = new PdfStamper(reader, output);
                        for (int i = 1; i <= reader.NumberOfPages; i++)
                        {
                            Rectangle size = reader.GetPageSize(i);
                            PdfContentByte over = stamper.GetOverContent(i);
                            over.BeginText();
                            over.SetFontAndSize(font, 48);
                            over.SetColorFill(fill);
                            // Text is 48 pt and centred on each page. Rotation is 360 minus the
                            // configured angle, so the default 315 is drawn at 45 degrees.
                            over.ShowTextAligned(Element.ALIGN_CENTER, co.watermark, size.Width / 2, size.Height / 2, 360 - Convert.ToSingle(wp[3]));
                            over.EndText();
                        }
                        // The stamped PDF is complete in output only after Close, so writing the
                        // file must come after it.
                        stamper.Close();
                        File.WriteAllBytes(path, output.ToArray());
                    }
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                m_CreateTimeLogTxt("PDF加水印error=" + ex.Message + ex.StackTrace);
            }
            // Raised whether or not a watermark was set or stamping succeeded.
            if (DownloadComplete != null)
            {
                m_CreateTimeLogTxt("PDF处理完成，触发完成事件");
                DownloadComplete(this, null);
            }
        }
    }
}
