using System.IO;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

namespace SelreTo.Tests
{
    // A PDF attachment saved silently comes back stamped with the page's WaterMark.
    [Collection("program")]
    public class PdfTests
    {
        private readonly ProgramFixture p;

        public PdfTests(ProgramFixture program)
        {
            p = program;
        }

        /// <summary>
        /// Close must run before ToArray, because iTextSharp writes the PDF out when the document
        /// is closed; NewPage puts the second paragraph on its own page, so the reader later counts
        /// 2 pages.
        /// </summary>
        private static byte[] TwoPagePdf()
        {
            var output = new MemoryStream();
            var document = new Document();
            PdfWriter.GetInstance(document, output);
            document.Open();
            document.Add(new Paragraph("page one"));
            document.NewPage();
            document.Add(new Paragraph("page two"));
            document.Close();
            return output.ToArray();
        }

        private string SaveSilent(byte[] pdf, string query)
        {
            string sid = p.NewSid("pdf");
            p.Seed(sid, "UP", "doc.pdf", pdf);
            p.Get("SaveFileToLocalSilent?sid=" + sid + "&callback=cb&fileunid=UP" + query);
            // The saved copy keeps the seeded name doc.pdf and sits in the temp_dir of the control
            // object that belongs to this sid.
            return p.Co(sid).temp_dir + "\\doc.pdf";
        }

        [Fact]
        public void WaterMarkIsStampedOnEveryPageAndOnlyWhenAsked()
        {
            byte[] pdf = TwoPagePdf();
            var reader = new PdfReader(SaveSilent(pdf, "&WaterMark=CONFIDENTIAL"));
            Assert.Equal(2, reader.NumberOfPages);
            // Pages are numbered from 1 in PdfReader, and the watermark text must appear as a
            // literal string in the content of each page.
            for (int i = 1; i <= reader.NumberOfPages; i++)
                Assert.Contains("(CONFIDENTIAL)", Encoding.ASCII.GetString(reader.GetPageContent(i)));

            // Without a WaterMark parameter the saved file must equal the input byte for byte.
            Assert.Equal(pdf, File.ReadAllBytes(SaveSilent(pdf, "&downloadtype=0")));
        }

        // Helvetica在iTextSharp里没有Identity-H字体，用写好的标准字体；盖章失败(没有角度)时附件保持下载的内容
        [Fact]
        public void FontWithoutIdentityHFallsBackAndFailedStampKeepsDownloadedBytes()
        {
            byte[] pdf = TwoPagePdf();
            // %7C is an encoded '|', so the server gets four '|'-separated fields; the next call
            // drops the fourth field, and its saved bytes must equal the input.
            var reader = new PdfReader(SaveSilent(pdf, "&WaterMark=INTERNAL-ONLY&WaterMarkParam=Helvetica%7C1%7C255%7C45"));
            for (int i = 1; i <= reader.NumberOfPages; i++)
                Assert.Contains("(INTERNAL-ONLY)", Encoding.ASCII.GetString(reader.GetPageContent(i)));

            Assert.Equal(pdf, File.ReadAllBytes(SaveSilent(pdf, "&WaterMark=INTERNAL-ONLY&WaterMarkParam=Helvetica%7C1%7C255")));
        }
    }
}
