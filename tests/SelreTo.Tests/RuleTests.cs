using System;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using Xunit;

namespace SelreTo.Tests
{
    // The rules the attachment jobs rest on.
    [Collection("program")]
    public class RuleTests
    {
        private readonly ProgramFixture p;

        public RuleTests(ProgramFixture program)
        {
            p = program;
        }

        /// <summary>
        /// The static param collection is reset so parameters from other requests don't leak in;
        /// base_host and DbPath feed the expected ReadFileDocUrl.
        /// </summary>
        private static ControlObject NewCo()
        {
            IndiDocXServer.param = new NameValueCollection();
            return new ControlObject { _files = new FileCollection(), base_host = "http://host", DbPath = "db.nsf", temp_dir = Path.GetTempPath() };
        }

        [Fact]
        public void LoadFileInfoParsesThePagesAttachment()
        {
            ControlObject co = NewCo();
            string main = "FEDCBA9876543210FEDCBA9876543210";
            // The input carries an &amp; entity, a literal <v1> in the name, full-width colons in
            // the time and CatNum -3; the asserts expect the entity decoded, the brackets kept and
            // the time parsed.
            IndiDocXServer.LoadFileInfo("<b>!>" + main + "<file_unid>U9</file_unid><file_name>R&amp;D <v1>.docx</file_name><file_size>42</file_size>"
                + "<file_create>2021-05-06 07：08：09</file_create><CatNum>-3</CatNum><doc_unid>D9</doc_unid></b>", ref co);

            IndiFileInfo f = co._files[0];
            Assert.Equal(main, f.MainDocUnid);
            Assert.Equal("R&D <v1>.docx", f.FileName);
            Assert.Equal(".docx", f.Type);
            Assert.Equal(42, f.Size);
            Assert.Equal(new DateTime(2021, 5, 6, 7, 8, 9), f.CreateTime);
            Assert.Equal("D9", f.DocUnid);
            Assert.False(f.AllowOnlineEdit);
            // The URL is built as base_host + "/" + DbPath + the agent path, followed by the main
            // unid and the file_unid.
            Assert.Equal("http://host/db.nsf/agtFindDocUnid?openagent&maindocunid=" + main + "&fileunid=U9", f.ReadFileDocUrl);

            // 同一附件再次加载不重复添加
            IndiDocXServer.LoadFileInfo("<b>!>" + main + "<file_unid>U9</file_unid><file_name>x.doc</file_name><file_size>1</file_size><CatNum>0</CatNum></b>", ref co);
            // Loading the same file_unid U9 again leaves one entry and keeps the original object.
            Assert.Single(co._files);
            Assert.Same(f, co._files.getFileByUnid("U9"));
            Assert.Null(co._files.getFileByUnid("NONE"));
        }

        [Fact]
        public void UploadStringEncodesNameAndMarksNewFile()
        {
            // FileName holds a bullet character, which the upload string must send as &#183;.
            var f = new IndiFileInfo { MainDocUnid = "M", Unid = "U", FileName = "a•b.txt", Size = 3, CatNum = 2, UserName = "me" };
            string qs = f.CreateUploadStr();
            Assert.StartsWith("M<file_action>newonefile</file_action><file_unid>U</file_unid><file_name>a&#183;b.txt</file_name><file_size>3</file_size>", qs);
            Assert.Contains("<CatNum>2</CatNum>", qs);
            Assert.Contains("<user_name>me</user_name>", qs);
            // CreateUploadStr also rewrites the object's own FileName to the middle dot, so the
            // call changes state as well as building the string.
            Assert.Equal("a·b.txt", f.FileName);
        }

        [Fact]
        public void DownloadCollectionFinishesOnceAfterAFailedDownload()
        {
            string sid = p.NewSid("dl");
            string doc = p.Seed(sid, "UA", "good.txt", "good");
            ControlObject co = p.Co(sid);
            string good = Path.Combine(co.temp_dir, "good-copy.txt");
            var dc = new DownloadCollection { co = co };
            // The first URL points at the seeded document; the second names a document that was
            // never seeded, so that download fails.
            dc.Add(new HttpDownloadFile(p.BaseHost + "/db.nsf/0/" + doc + "/$file/UA.txt", File.Create(good), co) { SavePath = good });
            string missing = Path.Combine(co.temp_dir, "missing.txt");
            dc.Add(new HttpDownloadFile(p.BaseHost + "/db.nsf/0/NODOC/$file/X.txt", File.Create(missing), co) { SavePath = missing });
            int finished = 0, missingDone = 0;
            // The handlers may run on other threads, so the counters are incremented with
            // Interlocked.
            dc.AllFilesFinished += (s, e) => Interlocked.Increment(ref finished);
            dc[1].DownloadComplete += (s, e) => Interlocked.Increment(ref missingDone);

            dc.StartDownload("DomAuthSessId=ABC");
            // The failed download shows a message box, which has to be closed before the
            // collection can finish.
            p.ClickOk();
            // Waits up to 5 s for the first finish, then 500 ms more so that a second
            // AllFilesFinished would still be counted.
            for (int i = 0; i < 50 && finished == 0; i++) Thread.Sleep(100);
            Thread.Sleep(500);

            Assert.Equal(1, finished);
            Assert.Equal(1, missingDone);
            Assert.Equal("good", File.ReadAllText(good));
            // A failed download deletes the file it had created.
            Assert.False(File.Exists(missing));

            // 没有base_host的相对地址建不成请求：同样提示、删除并完成一次
            string relative = Path.Combine(co.temp_dir, "relative.txt");
            var rel = new HttpDownloadFile("db.nsf/0/NODOC/$file/Y.txt", File.Create(relative), co) { SavePath = relative };
            int relativeDone = 0;
            rel.DownloadComplete += (s, e) => Interlocked.Increment(ref relativeDone);
            rel.StartDownload("DomAuthSessId=ABC");
            // True here proves the error box really appeared for the relative URL.
            Assert.True(p.ClickOk());
            for (int i = 0; i < 50 && relativeDone == 0; i++) Thread.Sleep(100);
            Assert.Equal(1, relativeDone);
            Assert.False(File.Exists(relative));
        }
    }
}
