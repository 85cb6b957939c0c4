/*
 * Runs the attachment jobs end to end through the running program. Each test takes its own session
 * id from p.NewSid and puts an attachment into the fixture's Domino folder with p.Seed. It then
 * sends requests through p.Get and checks both the JSONP text that comes back and the files left
 * on disk or in Domino. The classes sharing the "program" collection share one ProgramFixture and
 * static program state, so they run one after another. Per-session state read through p.Co stays
 * apart because every sid is distinct.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SelreTo.Tests
{
    // The attachment jobs, each through the started program's dispatcher against the Domino stand-in.
    [Collection("program")]
    public class AttachmentTests
    {
        /// <summary>
        /// The fixture xUnit injects, shared with every class marked [Collection("program")].
        /// </summary>
        private readonly ProgramFixture p;

        public AttachmentTests(ProgramFixture program)
        {
            p = program;
        }

        [Fact]
        public void SubmitChangedAttachmentReplacesItsContent()
        {
            string sid = p.NewSid("submit");
            string doc = p.Seed(sid, "U1", "report.txt", "old text");
            // Downloads U1 into the session's temp folder first, so _files[0].LocalFilePath exists
            // and can be overwritten.
            Assert.StartsWith("cb({\"fileinfo\":\"report.txt&&", p.Get("SaveFileToLocalSilent?sid=" + sid + "&callback=cb&fileunid=U1"));
            // This changed local copy is what doFileUpload has to push back into the Domino
            // document.
            File.WriteAllText(p.Co(sid)._files[0].LocalFilePath, "new text");

            string reply = p.Get("doFileUpload?sid=" + sid + "&callback=cb");

            // The reply echoes the upload query string: main document unid, then file_unid. The
            // '/' of each closing tag comes back JSON-escaped as "<\/".
            Assert.StartsWith("cb({\"querystring\":\"" + ProgramFixture.MainDocUnid + "<file_unid>U1<\\/file_unid>", reply);
            Assert.Contains("<doc_unid>" + doc + "<\\/doc_unid>|\"})", reply);
            Assert.Equal("new text", p.DominoFile(doc));
        }

        [Fact]
        public void SubmitNewFileCreatesAttachmentDocument()
        {
            string sid = p.NewSid("newfile");
            p.Get("init?" + p.Page(sid));
            string local = Path.Combine(Path.GetTempPath(), "added.txt");
            File.WriteAllText(local, "added content");
            ControlObject co = p.Co(sid);
            // AddToFilelist is called directly instead of through the Open dialog. addoredit is
            // static, so it is set first and stays "add" for whatever runs next in the collection.
            IndiDocXServer.addoredit = "add";
            string unid = IndiDocXServer.AddToFilelist("added.txt", local, 0, true, ref co);

            string reply = p.Get("doFileUpload?sid=" + sid + "&callback=cb");

            Assert.Contains("<file_action>newonefile<\\/file_action><file_unid>" + unid, reply);
            // The new document's unid is the text between "<doc_unid>" and the next '<', and the
            // test expects 32 characters.
            string doc = reply.Split(new[] { "<doc_unid>" }, System.StringSplitOptions.None)[1].Split('<')[0];
            Assert.Equal(32, doc.Length);
            Assert.Equal("added content", p.DominoFile(doc));
        }

        [Fact]
        public void RenameRecatnumAndDeleteReachDomino()
        {
            string sid = p.NewSid("edit");
            string doc = p.Seed(sid, "U2", "plan.txt", "plan");

            // Each edit rewrites the document's querystring.txt, which is read back to prove the
            // change reached Domino.
            Assert.StartsWith("cb({\"querystring\":\"", p.Get("RenamaFile?sid=" + sid + "&callback=cb&fileunid=U2&newname=plan2.txt"));
            Assert.Contains("<file_name>plan2.txt</file_name>", p.DominoFile(doc, "querystring.txt"));
            p.Get("RecatnumFile?sid=" + sid + "&callback=cb&fileunid=U2&catnum=3");
            Assert.Contains("<CatNum>3</CatNum>", p.DominoFile(doc, "querystring.txt"));
            p.Get("DeleteFile?sid=" + sid + "&callback=cb&fileunid=U2");
            // Deleting removes the whole document folder, not just the file.
            Assert.False(Directory.Exists(p.Domino.DocFolder(doc)));

            // For an unknown fileunid, rename and recatnum both answer WJBCZ with an empty
            // querystring, while delete answers SCBCZ.
            Assert.Equal("cb({\"querystring\":\"\",\"messageno\":\"WJBCZ\",\"messageargs\":\"\"})", p.Get("RenamaFile?sid=" + sid + "&callback=cb&fileunid=NONE&newname=x.txt"));
            Assert.Equal("cb({\"querystring\":\"\",\"messageno\":\"WJBCZ\",\"messageargs\":\"\"})", p.Get("RecatnumFile?sid=" + sid + "&callback=cb&fileunid=NONE&catnum=1"));
            Assert.Equal("cb({\"querystring\":\"\",\"messageno\":\"SCBCZ\",\"messageargs\":\"\"})", p.Get("DeleteFile?sid=" + sid + "&callback=cb&fileunid=NONE"));
            // 删除的回复先发出，之后才从列表中移除
            Assert.Empty(p.Co(sid)._files);

            // 读不到上传页面时提示会话过期
            string down = p.NewSid("down");
            // A hand-built fileinfo lets init register U9 without seeding Domino. With base_host
            // on port 9 the upload page cannot be fetched.
            string fileinfo = "<b>!>" + ProgramFixture.MainDocUnid + "<file_unid>U9</file_unid><file_name>gone.txt</file_name><file_size>4</file_size><doc_unid>D9</doc_unid></b>";
            p.Get("init?sid=" + down + "&callback=cb&base_host=http://127.0.0.1:9&DbPath=db.nsf&DocForm=frmAttach&cookie=a%3Db&fileinfo=" + System.Uri.EscapeDataString(fileinfo));
            // The request blocks behind a message box, so it runs on a background task and
            // p.ClickOk must find and dismiss that box.
            System.Threading.Tasks.Task.Run(() => p.Get("RenamaFile?sid=" + down + "&callback=cb&fileunid=U9&newname=gone2.txt"));
            Assert.True(p.ClickOk());
        }

        [Fact]
        public void OpenDownloadsAttachmentAndFileUrlIntoTempFolder()
        {
            string sid = p.NewSid("open");
            p.Seed(sid, "U3", "open.txt", "to open");
            Assert.Equal("cb()", p.Get("ActionFile?sid=" + sid + "&callback=cb&fileunid=U3"));
            ControlObject co = p.Co(sid);
            // The program joins temp_dir and the file name with a backslash, so the test builds
            // the path the same way.
            Assert.Equal("to open", File.ReadAllText(co.temp_dir + "\\open.txt"));
            // Opening records the file's MD5, which later update checks compare against.
            Assert.False(string.IsNullOrEmpty(co.MyFileInfo.OldMd5));

            Directory.CreateDirectory(Path.Combine(p.DominoFolder, "files"));
            File.WriteAllText(Path.Combine(p.DominoFolder, "files", "linked.txt"), "linked");
            // fileurl is resolved against the Domino root folder rather than an attachment unid.
            Assert.Equal("cb()", p.Get("ActionFile?sid=" + sid + "&callback=cb&fileurl=/files/linked.txt"));
            Assert.Equal("linked", File.ReadAllText(co.temp_dir + "\\linked.txt"));
        }

        [Fact]
        public void SaveSilentDownloadsOnceThenAnswersFromLocalCopy()
        {
            string sid = p.NewSid("silent");
            string doc = p.Seed(sid, "U4", "silent.txt", "quiet");
            string local = p.Co(sid).temp_dir + "\\silent.txt";
            // Backslashes are doubled because the local path is JSON-escaped in the reply.
            string expected = "cb({\"fileinfo\":\"silent.txt&&" + local.Replace("\\", "\\\\") + "\"})";

            Assert.Equal(expected, p.Get("SaveFileToLocalSilent?sid=" + sid + "&callback=cb&fileunid=U4"));
            Assert.Equal("quiet", File.ReadAllText(local));
            // With the Domino document gone, the second identical reply can only come from the
            // local copy.
            Directory.Delete(p.Domino.DocFolder(doc), true);
            Assert.Equal(expected, p.Get("SaveFileToLocalSilent?sid=" + sid + "&callback=cb&fileunid=U4"));
        }

        [Fact]
        public void CheckOpenFilesFileInfosAndUpdatedState()
        {
            string sid = p.NewSid("check");
            p.Seed(sid, "U5", "check.txt", "check");
            // checkFilesOpen answers with a bare script call, not the JSONP callback.
            Assert.Equal("slCtl.Content.Files.AllFilePost()", p.Get("checkFilesOpen?sid=" + sid + "&callback=cb"));
            // A seeded file with no local copy yet counts as updated and is listed in
            // noupdatesfiles.
            Assert.Equal("cb({\"fileupdated\":\"True\"})", p.Get("CheckFileUpdated?sid=" + sid + "&callback=cb"));
            Assert.Equal("cb({\"noupdatesfiles\":\"check.txt|\"})", p.Get("getFileInfos?sid=" + sid + "&callback=cb"));

            p.Get("SaveFileToLocalSilent?sid=" + sid + "&callback=cb&fileunid=U5");
            // After the silent download it is no longer listed and fileupdated turns False.
            Assert.Equal("cb({\"noupdatesfiles\":\"\"})", p.Get("getFileInfos?sid=" + sid + "&callback=cb"));
            Assert.Equal("cb({\"fileupdated\":\"False\"})", p.Get("CheckFileUpdated?sid=" + sid + "&callback=cb"));
            // Editing the local copy lists the file again.
            File.WriteAllText(p.Co(sid).temp_dir + "\\check.txt", "changed");
            Assert.Equal("cb({\"noupdatesfiles\":\"check.txt|\"})", p.Get("getFileInfos?sid=" + sid + "&callback=cb"));
        }
    }
}
