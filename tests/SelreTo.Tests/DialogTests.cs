/*
 * Tests the jobs that block on a native file or folder dialog. Each request is started on a
 * background Task, and the fixture then answers the dialog with AnswerDialog, ChoosePersonalFolder
 * or ChooseTwoFiles. Only after that is the Task's Result read. Answering with null cancels, which
 * the program reports as closeDiv(), and several tests check that case too.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SelreTo.Tests
{
    // Jobs that open a dialog; the dialog is answered under Xvfb with xdotool, as a person would.
    [Collection("program")]
    public class DialogTests
    {
        private readonly ProgramFixture p;

        public DialogTests(ProgramFixture program)
        {
            p = program;
        }

        [Fact]
        public void SaveAsWritesChosenFileAndCancelClosesDiv()
        {
            string sid = p.NewSid("saveas");
            p.Seed(sid, "U6", "saveas.txt", "save me");
            string target = Path.Combine(Path.GetTempPath(), sid + "-copy.txt");

            // The GET does not return until the dialog closes, so reading Result before
            // AnswerDialog would hang the test.
            Task<string> reply = Task.Run(() => p.Get("SaveFileToLocal?sid=" + sid + "&callback=cb&fileunid=U6"));
            p.AnswerDialog("Save As", target);
            Assert.Equal("cb({\"fileinfo\":\"saveas.txt&&" + target + "\"})", reply.Result);
            Assert.Equal("save me", File.ReadAllText(target));

            reply = Task.Run(() => p.Get("SaveFileToLocal?sid=" + sid + "&callback=cb&fileunid=U6"));
            // A null answer cancels the Save As dialog.
            p.AnswerDialog("Save As", null);
            Assert.Equal("closeDiv()", reply.Result);
        }

        [Fact]
        public void SaveMultiFilesDownloadsIntoChosenFolderAndZips()
        {
            string sid = p.NewSid("multi");
            string docA = p.Seed(sid, "U7", "a.txt", "first");
            // A second document is added straight to Domino, its querystring tying U8 to the main
            // document, so two downloads come from different documents.
            string docB = p.Domino.AddDocument(ProgramFixture.MainDocUnid + "<file_unid>U8</file_unid>", System.Text.Encoding.UTF8.GetBytes("second"));
            string a = sid + "a.txt", b = sid + "b.txt";
            // Entries take the form name^url and each ends in '|'. The sid prefix keeps the
            // downloaded names unique in the home folder.
            string files = a + "^/db.nsf/0/" + docA + "/$file/U7.txt|" + b + "^/db.nsf/0/" + docB + "/$file/U8.txt|";
            // ChoosePersonalFolder selects this Personal folder, so downloads land here.
            string home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            Task<string> reply = Task.Run(() => p.Get("SaveMultiFiles?sid=" + sid + "&callback=cb&files=" + Uri.EscapeDataString(files)));
            p.ChoosePersonalFolder();
            // The reply joins all the names with commas, then "&&" and the escaped path of the
            // first file.
            Assert.Equal("cb({\"fileinfo\":\"" + a + "," + b + "&&" + Path.Combine(home, a).Replace("\\", "\\\\") + "\"})", reply.Result);
            Assert.Equal("first", File.ReadAllText(Path.Combine(home, a)));
            Assert.Equal("second", File.ReadAllText(Path.Combine(home, b)));
            foreach (string f in new[] { a, b }) File.Delete(Path.Combine(home, f));

            // With zipname set, the downloads are packed into that zip and then deleted.
            reply = Task.Run(() => p.Get("SaveMultiFiles?sid=" + sid + "&callback=cb&zipname=" + sid + ".zip&files=" + Uri.EscapeDataString(files)));
            p.ChoosePersonalFolder();
            Assert.StartsWith("cb({\"fileinfo\":\"" + a + "," + b + "&&", reply.Result);
            // 压缩后删除下载的文件
            for (int i = 0; i < 50 && File.Exists(Path.Combine(home, b)); i++) Thread.Sleep(100);
            Assert.False(File.Exists(Path.Combine(home, a)) || File.Exists(Path.Combine(home, b)));
            string zip = Path.Combine(home, sid + ".zip");
            using (var z = new ICSharpCode.SharpZipLib.Zip.ZipFile(zip))
            {
                // The zip must hold exactly the two downloads, stored under their own names with
                // their own contents.
                Assert.Equal(2, z.Count);
                foreach (var entry in new[] { new[] { a, "first" }, new[] { b, "second" } })
                    using (var reader = new StreamReader(z.GetInputStream(z.GetEntry(entry[0]))))
                        Assert.Equal(entry[1], reader.ReadToEnd());
            }
            File.Delete(zip);

            // 压缩文件建不成时保留下载的文件
            string busy = Path.Combine(home, sid + "-busy.zip");
            // A directory with the zip's name makes creating the zip fail, so both downloads must
            // survive.
            Directory.CreateDirectory(busy);
            reply = Task.Run(() => p.Get("SaveMultiFiles?sid=" + sid + "&callback=cb&zipname=" + sid + "-busy.zip&files=" + Uri.EscapeDataString(files)));
            p.ChoosePersonalFolder();
            Assert.StartsWith("cb({\"fileinfo\":\"" + a + "," + b + "&&", reply.Result);
            // This gives any deletion a second to happen before checking that none did.
            Thread.Sleep(1000);
            Assert.Equal("first", File.ReadAllText(Path.Combine(home, a)));
            Assert.Equal("second", File.ReadAllText(Path.Combine(home, b)));
            foreach (string f in new[] { a, b }) File.Delete(Path.Combine(home, f));
            Directory.Delete(busy);

            reply = Task.Run(() => p.Get("SaveMultiFiles?sid=" + sid + "&callback=cb&files=" + Uri.EscapeDataString(files)));
            // Cancelling the folder dialog also ends in closeDiv().
            p.AnswerDialog("Browse For Folder", null);
            Assert.Equal("closeDiv()", reply.Result);
        }

        [Fact]
        public void AddFileRefusesEmptyForbiddenCommaDuplicateUnacceptedAndTooManyFiles()
        {
            string sid = p.NewSid("add");
            p.Get("init?" + p.Page(sid));
            string dir = Path.Combine(Path.GetTempPath(), sid);
            Directory.CreateDirectory(dir);
            // Each file triggers one refusal: empty, .exe, a comma in the name, and a name already
            // attached.
            File.WriteAllText(Path.Combine(dir, "empty.txt"), "");
            File.WriteAllText(Path.Combine(dir, "tool.exe"), "MZ");
            File.WriteAllText(Path.Combine(dir, "a,b.txt"), "comma");
            File.WriteAllText(Path.Combine(dir, "dup.txt"), "dup");

            // Every refusal has its own message code and carries the file name in messageargs.
            Assert.Equal("cb({\"querystring\":\"\",\"messageno\":\"WJDXWL\",\"messageargs\":\"empty.txt\"})", AddFile(sid, Path.Combine(dir, "empty.txt"), ""));
            // 被拒绝的文件不作为上传路径
            Thread.Sleep(500);
            // FilesStatus is static and must stay empty, so a refused file leaves no upload path
            // behind.
            Assert.Equal("", IndiDocXServer.FilesStatus);
            Assert.Equal("cb({\"querystring\":\"\",\"messageno\":\"WJBXSC\",\"messageargs\":\"tool.exe\"})", AddFile(sid, Path.Combine(dir, "tool.exe"), ""));
            Assert.Equal("cb({\"querystring\":\"\",\"messageno\":\"TSFH\",\"messageargs\":\"a,b.txt\"})", AddFile(sid, Path.Combine(dir, "a,b.txt"), ""));
            // "&files=dup.txt" tells AddFile this name is already in the list, which gives TJCM.
            Assert.Equal("cb({\"querystring\":\"\",\"messageno\":\"TJCM\",\"messageargs\":\"dup.txt\"})", AddFile(sid, Path.Combine(dir, "dup.txt"), "&files=dup.txt"));

            // 允许类型在禁止类型保留默认值时也检查，符合其中任一类型即可
            string accept = p.NewSid("accept");
            // AcceptFileType lists the allowed extensions separated by '|', so .pdf is refused
            // while .doc passes.
            p.Get("init?" + p.Page(accept) + "&AcceptFileType=" + Uri.EscapeDataString(".txt|.doc"));
            File.WriteAllText(Path.Combine(dir, "note.pdf"), "pdf");
            File.WriteAllText(Path.Combine(dir, "note.doc"), "doc");
            Assert.Equal("cb({\"querystring\":\"\",\"messageno\":\"WJBXSC\",\"messageargs\":\"note.pdf\"})", AddFile(accept, Path.Combine(dir, "note.pdf"), ""));
            // note.doc通过类型检查；mono下其后的驱动器检查(FileSystemObject)出错，按无法打开提示，不当作已添加
            Assert.Equal("cb({\"querystring\":\"\",\"messageno\":\"WJYJDK\",\"messageargs\":\"note.doc\"})", AddFile(accept, Path.Combine(dir, "note.doc"), ""));

            // 超过附件数量时只提示一次，不再处理所选文件
            string many = p.NewSid("many");
            // MaxAttachCount=1 with two files chosen must give a single CGXZSL reply whose
            // argument is the limit, 1.
            p.Get("init?" + p.Page(many) + "&MaxAttachCount=1");
            string two = Path.Combine(dir, "two");
            Directory.CreateDirectory(two);
            File.WriteAllText(Path.Combine(two, "one.txt"), "one");
            File.WriteAllText(Path.Combine(two, "two.txt"), "two");
            Task<string> reply = Task.Run(() => p.Get("AddFile?sid=" + many + "&callback=cb&catnum=0"));
            p.ChooseTwoFiles(two);
            Assert.Equal("cb({\"querystring\":\"\",\"messageno\":\"CGXZSL\",\"messageargs\":\"1\"})", reply.Result);
            Thread.Sleep(500);
            Assert.Equal("", IndiDocXServer.FilesStatus);
        }

        /// <summary>
        /// Starts AddFile, answers its Open dialog with path and returns the reply.
        /// </summary>
        private string AddFile(string sid, string path, string extra)
        {
            Task<string> reply = Task.Run(() => p.Get("AddFile?sid=" + sid + "&callback=cb&catnum=0" + extra));
            p.AnswerDialog("Open", path);
            return reply.Result;
        }
    }
}
