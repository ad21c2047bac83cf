/*
 * Runs GetPubFuncData end to end against the local label API stub. Each test gets a fresh temp
 * folder, registered as the base path, and a stub listener on a fixed port. It then checks the
 * return code, the ref outputs, and the files and daily logs written under that folder. The codes
 * checked are 1 for success, 0 for an answer the server rejects, -1 when no server answers, and -2
 * when the answer cannot be saved.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace PubLPApi.Tests
{
    public class GetPubFuncDataTests : IDisposable
    {
        /// <summary>
        /// Every test instance listens on this one prefix. Each listener must be closed in Dispose
        /// before xUnit builds the next instance, because a second listener on the same prefix
        /// cannot start in the same process.
        /// </summary>
        private const string Url = "http://127.0.0.1:18090/";
        /// <summary>
        /// This folder is unique per test instance, so files and logs from one test never show up
        /// in another's folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly HttpListener stub = LabelApiStub.Program.Start(Url);
        private string rtnVal = string.Empty;
        private string errMsg = string.Empty;

        public GetPubFuncDataTests()
        {
            Directory.CreateDirectory(dir);
            // Points the Path value of this registry key at the temp folder. The tests then look
            // for ApiLoadFiles and ApiPubLog beneath it.
            Registry.LocalMachine.CreateSubKey("SOFTWARE\\EVMETOR\\issLabelPrint_Api\\2.0").SetValue("Path", dir);
        }

        public void Dispose()
        {
            stub.Close();
        }

        /// <summary>
        /// Reads today's log, named yyyyMMdd.txt, from the given subfolder of the temp folder.
        /// </summary>
        private string DayLog(string folder)
        {
            return File.ReadAllText(Path.Combine(dir, folder, DateTime.Now.ToString("yyyyMMdd") + ".txt"));
        }

        [Fact]
        public void RetType0GivesEchoWithoutQuotes()
        {
            // The stub echoes the JSON it decrypts. With retType "0", the expected rtnVal is that
            // JSON with every double quote removed.
            Assert.Equal(1, new PubLableP().GetPubFuncData(Url, "{\"LabelNo\":\"A001\"}", "0", "", ref rtnVal, ref errMsg));
            Assert.Equal("{LabelNo:A001}", rtnVal);
        }

        [Fact]
        public void RetType1SavesAnswerInGb2312AndLogsTheCall()
        {
            string json = "{\"LabelNo\":\"A001\",\"Name\":\"标签打印\"}";

            // With retType "1" and a file name, the answer is expected under ApiLoadFiles as
            // GB2312 bytes, so the Chinese name has to round-trip through that code page.
            Assert.Equal(1, new PubLableP().GetPubFuncData(Url, json, "1", "label.txt", ref rtnVal, ref errMsg));
            Assert.Equal(Encoding.GetEncoding("gb2312").GetBytes(json), File.ReadAllBytes(Path.Combine(dir, "ApiLoadFiles", "label.txt")));
            string log = DayLog("ApiPubLog");
            Assert.Contains(Url, log);
            Assert.Contains(json, log);
        }

        [Fact]
        public void RejectedJsonReturns0WithServerMessage()
        {
            // The stub decrypts "not json", but JToken.Parse fails, so it answers with a
            // ResultApiInfoDTO whose Message is the parse error. That message must come back in
            // errMsg and appear in the log after the full-width colon.
            Assert.Equal(0, new PubLableP().GetPubFuncData(Url, "not json", "0", "", ref rtnVal, ref errMsg));
            Assert.Equal(string.Empty, rtnVal);
            Assert.NotEmpty(errMsg);
            Assert.Contains("Message：" + errMsg, DayLog("ApiPubLog"));
        }

        [Fact]
        public void UnreachableServerReturnsMinus1AndWritesErrLog()
        {
            // Nothing is expected to listen on port 1, so the connection fails and the error must
            // go to the ErrLog subfolder.
            Assert.Equal(-1, new PubLableP().GetPubFuncData("http://127.0.0.1:1/", "{}", "0", "", ref rtnVal, ref errMsg));
            Assert.NotEmpty(errMsg);
            Assert.Contains(errMsg, DayLog(Path.Combine("ApiPubLog", "ErrLog")));
        }

        [Fact]
        public void AnswerThatCannotBeSavedReturnsMinus2()
        {
            // A directory with the target file's name makes writing the answer fail. That must
            // give -2 even though the server call itself succeeds.
            Directory.CreateDirectory(Path.Combine(dir, "ApiLoadFiles", "label.txt"));

            Assert.Equal(-2, new PubLableP().GetPubFuncData(Url, "{}", "1", "label.txt", ref rtnVal, ref errMsg));
            Assert.NotEmpty(errMsg);
        }
    }
}
