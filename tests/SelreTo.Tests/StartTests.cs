/*
 * Checks the running program's request handling through the shared fixture. getVersion must give
 * the same JSONP reply over HTTP and HTTPS. State loaded by init must stay with its own sid, and
 * concurrent requests must not mix their query parameters.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace SelreTo.Tests
{
    [Collection("program")]
    public class StartTests
    {
        private readonly ProgramFixture program;

        public StartTests(ProgramFixture program)
        {
            this.program = program;
        }

        [Fact]
        public void VersionAnswersOverHttpAndHttps()
        {
            // The reply is JSONP: the callback name wraps the JSON object.
            Assert.Equal("cb({\"version\":\"6.0.2020.1010.1\"})", program.Get("getVersion?callback=cb&sid=v"));
            Assert.Equal("cb({\"version\":\"6.0.2020.1010.1\"})", program.Get("getVersion?callback=cb&sid=v", true));
        }

        [Fact]
        public void SameSidKeepsItsControlObjectAcrossRequests()
        {
            string main = new string('A', 32);
            string fileinfo = "<b>!>" + main + "<file_unid>F1</file_unid><file_name>kept.docx</file_name><file_size>5</file_size><doc_unid>D1</doc_unid></b>";
            program.Get("init?callback=cb&sid=keep&base_host=http://127.0.0.1:9&DbPath=db.nsf&DocForm=frm&fileinfo=" + Uri.EscapeDataString(fileinfo));
            // Files loaded under sid "keep" are listed, each followed by '|', giving "kept.docx|";
            // a sid that was never initialised gets an empty list.
            Assert.Equal("cb({\"noupdatesfiles\":\"kept.docx|\"})", program.Get("getFileInfos?callback=cb&sid=keep"));
            Assert.Equal("cb({\"noupdatesfiles\":\"\"})", program.Get("getFileInfos?callback=cb&sid=other"));
        }

        // 同时到达的请求各用自己的参数
        [Fact]
        public void ConcurrentRequestsKeepTheirOwnParameters()
        {
            string run = Guid.NewGuid().ToString("N").Substring(0, 6);
            // The run id keeps the sids unique across runs, and the 16 requests are sent at once
            // on the thread pool.
            var replies = Enumerable.Range(0, 16).Select(i => Task.Run(() => program.Get("UpdateFTPFile?sid=race" + run + i + "&callback=cb" + i))).ToArray();
            for (int i = 0; i < replies.Length; i++)
                Assert.StartsWith("cb" + i + "(", replies[i].Result);
        }
    }
}
