/*
 * Tests the download class HttpDownLoad, mianform.Get and the XML helper XMLoperationClass against
 * a local HttpListener and a temporary folder, both created fresh for each test. Each test
 * instance picks a free loopback port and starts Serve on a background thread. Serve answers every
 * request with the same fixed payload and stores the request's Range header in lastRange, so a
 * test can tell a resumed download from a full one. Dispose closes the listener, which ends the
 * Serve loop, and then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using autoupdater;
using DownLoadHttp;
using xmlclass;
using Xunit;

// 升级程序会关闭同名进程：测试依次运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace checkupdate.Tests
{
    public class LibraryTests : IDisposable
    {
        /// <summary>
        /// The numbers 0 to 1999 joined by commas give 8889 ASCII bytes: 6890 digits and 1999
        /// commas.
        /// </summary>
        private static readonly byte[] content = Encoding.ASCII.GetBytes(string.Join(",", Enumerable.Range(0, 2000)));
        private readonly HttpListener listener = new HttpListener();
        private readonly string url;
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Written by the Serve thread and read by the test after the download call returns; null
        /// means the last request had no Range header.
        /// </summary>
        private string lastRange;

        /// <summary>
        /// Prefixes must be added before Start, and the thread must be running before any test
        /// sends a request.
        /// </summary>
        public LibraryTests()
        {
            url = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            listener.Close();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Binds port 0 so the OS assigns a free port, then releases it for the caller to reuse;
        /// UpdaterTests uses it too.
        /// </summary>
        internal static int FreePort()
        {
            TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return port;
        }

        /// <summary>
        /// /file.bin 按 Range 应答，/cd 带 Content-Disposition，其余 404
        /// </summary>
        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // After Dispose closes the listener, GetContext throws, and returning ends the
                // background thread.
                try { ctx = listener.GetContext(); } catch (Exception) { return; }
                string path = ctx.Request.Url.AbsolutePath;
                if (path == "/file.bin" || path == "/cd")
                {
                    int from = 0;
                    lastRange = ctx.Request.Headers["Range"];
                    if (lastRange != null)
                    {
                        // Only the open-ended form bytes=N- is read; for example, bytes=1000-
                        // gives from=1000, and the reply is a 206 with the last 7889 bytes.
                        from = int.Parse(lastRange.Substring("bytes=".Length).TrimEnd('-'));
                        ctx.Response.StatusCode = 206;
                    }
                    if (path == "/cd")
                        ctx.Response.AddHeader("Content-Disposition", "attachment; filename=\"report.txt\"");
                    ctx.Response.ContentLength64 = content.Length - from;
                    ctx.Response.OutputStream.Write(content, from, content.Length - from);
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                }
                // Closing the response sends it; a 404 goes out with an empty body.
                ctx.Response.Close();
            }
        }

        [Fact]
        public void HttpDownFile_NewFileArrivesWhole()
        {
            // Records every percentage reported, so the final report can be checked to be 100.
            List<int> progress = new List<int>();
            HttpDownLoad down = new HttpDownLoad();
            down.OnProgress = (prcent, msg) => progress.Add(prcent);
            // The pack folder does not exist yet, so the download has to create it.
            string file = Path.Combine(dir, "pack", "1.0.0");

            down.httpDownFile(url + "file.bin", file);

            Assert.True(down.downOK);
            Assert.Equal(content, File.ReadAllBytes(file));
            Assert.Equal(100, progress.Last());
            // A file that did not exist must be fetched without a Range header.
            Assert.Null(lastRange);
        }

        [Fact]
        public void HttpDownFile_ResumesOrCoversExistingFile()
        {
            string file = Path.Combine(dir, "1.0.0");
            // Leaves a partial file with the first 1000 bytes, so a resume should ask for
            // bytes=1000- and then append the rest.
            File.WriteAllBytes(file, content.Take(1000).ToArray());
            HttpDownLoad down = new HttpDownLoad();
            down.isCover = false;

            down.httpDownFile(url + "file.bin", file);

            Assert.True(down.downOK);
            Assert.Equal("bytes=1000-", lastRange);
            Assert.Equal(content, File.ReadAllBytes(file));

            // 长度相同但内容不同：覆盖时重新下载
            File.WriteAllBytes(file, new byte[content.Length]);
            lastRange = null;
            down.isCover = true;

            down.httpDownFile(url + "file.bin", file);

            Assert.True(down.downOK);
            Assert.Null(lastRange);
            Assert.Equal(content, File.ReadAllBytes(file));
        }

        [Fact]
        public void FileNameAndLength_FromHeadersOrAddress_AndFailedAddress()
        {
            HttpDownLoad down = new HttpDownLoad();

            // The name comes from the Content-Disposition header when present, and otherwise from
            // the last part of the address; for a 404 the test expects the text over and a length
            // of 0.
            Assert.Equal("report.txt", down.getFileName(url + "cd"));
            Assert.Equal("file.bin", down.getFileName(url + "file.bin"));
            Assert.Equal(content.Length, down.getDownLength(url + "file.bin"));
            Assert.Equal("over", down.getFileName(url + "missing"));
            Assert.Equal(0, down.getDownLength(url + "missing"));

            down.httpDownFile(url + "missing", Path.Combine(dir, "missing"));
            Assert.False(down.downOK);
        }

        [Fact]
        public void Get_AnswersPageText()
        {
            Assert.Equal(Encoding.ASCII.GetString(content), mianform.Get(url + "file.bin"));
        }

        [Fact]
        public void Xml_BuiltFromNothing_ReadBackAfterGetRoot()
        {
            string file = Path.Combine(dir, "version.xml");
            XMLoperationClass xml = new XMLoperationClass(file);

            Assert.True(xml.CreateRootNode("version", false));
            Assert.True(xml.CreateNodeValue("file", "name", "a.dll", false, false));
            Assert.True(xml.CreateChildNodeValue("file", "file", "part", "id", "1"));
            Assert.True(xml.SetAttribute("file", "file", "ver", "1"));
            Assert.True(xml.SetAttribute("file", "file", "ver", "2"));
            Assert.True(xml.SetAttribute("file", "name", "a.dll", "size", "10"));
            Assert.False(xml.SetAttribute("file", "name", "b.dll", "size", "10"));

            // Made without a path and given filename afterwards, so GetRoot has to load the
            // document that the first instance wrote.
            XMLoperationClass saved = new XMLoperationClass();
            saved.filename = file;
            Assert.True(saved.GetRoot());
            foreach (XMLoperationClass x in new[] { xml, saved })
            {
                Assert.Equal("2", x.GetAttributeValue("file", "ver"));
                // Attributes come back as one name=value&name=value string per matching node, in
                // the order they were added; the second SetAttribute on ver replaced 1 with 2.
                Assert.Equal(new[] { "name=a.dll&ver=2&size=10" }, x.GetAttributeValues("file"));
                Assert.Equal(new[] { "part" }, x.GetXmlNodeNames("file"));
            }
        }

        [Fact]
        public void Xml_CreateNodeValue_CreatesFirstNode_AndAnotherOnlyWhenCovering()
        {
            string file = Path.Combine(dir, "version.xml");
            XMLoperationClass xml = new XMLoperationClass(file);
            xml.CreateRootNode("version", false);

            Assert.True(xml.CreateNodeValue("log", false));
            Assert.False(xml.CreateNodeValue("log", false));
            Assert.True(xml.CreateNodeValue("log", true));
            Assert.True(xml.CreateNodeValue("file", "name", "a.dll", false, false));
            Assert.False(xml.CreateNodeValue("file", "name", "a.dll", false, false));
            Assert.True(xml.CreateNodeValue("file", "name", "a.dll", true, false));

            // Read through a new instance, so each successful CreateNodeValue must already have
            // saved the file; the query "." lists the root's children.
            Assert.Equal(new[] { "log", "log", "file", "file" }, new XMLoperationClass(file).GetXmlNodeNames("."));
        }

        [Fact]
        public void Xml_WithoutRoot_AnswersFalseOrEmpty()
        {
            // CreateRootNode is never called here, so every call below works on a document with no
            // root.
            XMLoperationClass xml = new XMLoperationClass(Path.Combine(dir, "none.xml"));

            Assert.False(xml.CreateNodeValue("log", true));
            Assert.False(xml.CreateNodeValue("log", "text", "x", false, false));
            Assert.False(xml.SetAttribute("log", "log", "text", "x"));
            Assert.Equal(string.Empty, xml.GetAttributeValue("log", "text"));
            Assert.Empty(xml.GetAttributeValues("log"));
            Assert.Empty(xml.GetXmlNodeNames("log"));
            Assert.False(xml.SaveToFile());
            Assert.False(xml.GetRoot());
        }
    }
}
