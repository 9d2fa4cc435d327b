/*
 * Exercises the file-sharing HTTP server end to end. Each test starts real servers on loopback
 * through Started, talks to them with hand-built raw HTTP requests via Send, and checks status
 * codes, headers and bodies. The tests cover port choice, token checks on the phone routes, values
 * injected into the pages, the shared-file list, downloads and uploads. Dispose tears down every
 * server and the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace BearDrop.Tests
{
    // The server as MainForm runs it, spoken to over 127.0.0.1 only.
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// Per-test scratch folder; the Guid keeps separate test instances from sharing paths.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "beardrop-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds every server a test starts, so Dispose can stop them even when an assertion fails.
        /// </summary>
        readonly List<Server> servers = new List<Server>();

        public ServerTests() { Directory.CreateDirectory(dir); }

        public void Dispose()
        {
            // Stopping releases the ports. A failed folder delete is ignored so that a cleanup
            // error does not replace the test's own outcome.
            foreach (Server s in servers) s.Stop();
            try { Directory.Delete(dir, true); } catch { }
        }

        /// <summary>
        /// ReceivedDir is set before Start, which keeps uploads inside the scratch folder.
        /// </summary>
        Server Started()
        {
            Server s = new Server();
            s.ReceivedDir = Path.Combine(dir, "received");
            servers.Add(s);
            s.Start();
            return s;
        }

        string MakeFile(string name, string text)
        {
            string p = Path.Combine(dir, name);
            File.WriteAllText(p, text);
            return p;
        }

        class Reply
        {
            public int Status;
            public string Head;
            public byte[] Body;
            public string Text { get { return Encoding.UTF8.GetString(Body); } }
        }

        // One raw HTTP/1.1 exchange; the server closes the connection after its answer. A cut-off
        // request claims one byte more than its body and then ends its side of the connection.
        static Reply Send(Server s, string method, string target, string headers = "", byte[] body = null, bool cutOff = false)
        {
            // A missing body is sent as zero bytes with Content-Length 0.
            body = body ?? new byte[0];
            using (TcpClient c = new TcpClient("127.0.0.1", s.Port))
            using (NetworkStream ns = c.GetStream())
            {
                byte[] head = Encoding.ASCII.GetBytes(method + " " + target + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" + headers
                    + "Content-Length: " + (body.Length + (cutOff ? 1 : 0)) + "\r\n\r\n");
                ns.Write(head, 0, head.Length);
                ns.Write(body, 0, body.Length);
                if (cutOff) c.Client.Shutdown(SocketShutdown.Send);
                MemoryStream ms = new MemoryStream();
                // CopyTo reads until the server closes the connection, which marks the end of the
                // reply.
                ns.CopyTo(ms);
                byte[] all = ms.ToArray();
                string text = Encoding.ASCII.GetString(all);
                // Head runs through the first blank line. Body is every byte after it, copied from
                // the raw array so that non-ASCII content stays intact.
                int end = text.IndexOf("\r\n\r\n") + 4;
                Reply r = new Reply { Head = text.Substring(0, end), Body = new byte[all.Length - end] };
                Array.Copy(all, end, r.Body, 0, r.Body.Length);
                // The status is the second space-separated token, for example 404 from HTTP/1.1
                // 404 Not Found.
                r.Status = int.Parse(r.Head.Split(' ')[1]);
                return r;
            }
        }

        [Fact]
        public void StartTakesTheFirstFreePortAndStopFreesIt()
        {
            Server a = Started();
            Server b = Started();
            // Two servers running at once must land on different ports inside the server's range.
            Assert.InRange(a.Port, Server.FirstPort, Server.LastPort);
            Assert.NotEqual(a.Port, b.Port);
            Assert.Equal(404, Send(a, "GET", "/nothing").Status);

            a.Stop();
            Assert.False(a.Running);
            // Once the server is stopped, its port refuses connections.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", a.Port));
        }

        [Fact]
        public void PhoneRoutesNeedTheToken()
        {
            Server s = Started();
            // A missing k, an empty k, and a value that merely ends with the real token must all
            // be rejected.
            foreach (string bad in new[] { "", "?k=", "?k=wrong" + s.Token })
            {
                Assert.Equal(403, Send(s, "GET", "/m" + bad).Status);
                Assert.Equal(403, Send(s, "GET", "/list" + bad).Status);
                Assert.Equal(403, Send(s, "GET", "/dl/x" + bad).Status);
                Assert.Equal(403, Send(s, "POST", "/up" + bad, "X-Filename: a.txt\r\n").Status);
            }
            // Rejected uploads leave no file behind, and the folder may not even exist.
            Assert.False(Directory.Exists(s.ReceivedDir) && Directory.GetFiles(s.ReceivedDir).Length > 0);
        }

        [Fact]
        public void PagesCarryTheirRoleAndTheToken()
        {
            Server s = Started();
            Reply host = Send(s, "GET", "/");
            Assert.Equal(200, host.Status);
            // The host page has its marker replaced by the role, the token and the phone URL, and
            // it links the QR script that the server also serves.
            Assert.Contains("role:\"host\",token:\"" + s.Token + "\",mobileUrl:\"" + s.MobileUrl() + "\"", host.Text);
            Assert.DoesNotContain("<!--BD_INJECT-->", host.Text);
            Assert.Contains("/qrcode.js", host.Text);

            Reply qr = Send(s, "GET", "/qrcode.js");
            Assert.Equal(200, qr.Status);
            Assert.Contains("var qrcode = function", qr.Text);

            Reply phone = Send(s, "GET", "/m?k=" + s.Token);
            Assert.Equal(200, phone.Status);
            Assert.Contains("role:\"mobile\",token:\"" + s.Token + "\"", phone.Text);
        }

        [Fact]
        public void SharedFilesAreListedOnceAndCleared()
        {
            Server s = Started();
            string one = MakeFile("one.txt", "12345");
            s.AddShared(one);
            s.AddShared(MakeFile("say \"hi\".txt", "ab"));
            // Adding the same path again and adding a missing file both leave the list unchanged,
            // so two entries remain.
            s.AddShared(one);
            s.AddShared(Path.Combine(dir, "missing.txt"));

            List<SharedFile> snap = s.SharedSnapshot();
            Assert.Equal(2, snap.Count);
            string json = Send(s, "GET", "/list?k=" + s.Token).Text;
            // Entries keep the order they were added in, size is the byte count, and quotes in
            // names are escaped with backslashes.
            Assert.Equal("[{\"id\":\"" + snap[0].Id + "\",\"name\":\"one.txt\",\"size\":5},"
                + "{\"id\":\"" + snap[1].Id + "\",\"name\":\"say \\\"hi\\\".txt\",\"size\":2}]", json);

            s.ClearShared();
            Assert.Equal("[]", Send(s, "GET", "/list?k=" + s.Token).Text);
        }

        [Fact]
        public void DownloadSendsTheBytesUnderTheFileName()
        {
            Server s = Started();
            s.AddShared(MakeFile("résumé.txt", "hello phone"));
            string id = s.SharedSnapshot()[0].Id;

            Reply r = Send(s, "GET", "/dl/" + id + "?k=" + s.Token);
            Assert.Equal(200, r.Status);
            Assert.Equal("hello phone", r.Text);
            // The plain filename swaps each é for an underscore, while filename* carries its UTF-8
            // bytes C3 A9 percent-encoded.
            Assert.Contains("Content-Disposition: attachment; filename=\"r_sum_.txt\"; filename*=UTF-8''r%C3%A9sum%C3%A9.txt", r.Head);

            // An unknown id gives 404.
            Assert.Equal(404, Send(s, "GET", "/dl/nope?k=" + s.Token).Status);
        }

        [Fact]
        public void UploadSavesIntoTheReceivedFolder()
        {
            Server s = Started();
            List<string> got = new List<string>();
            // The handler locks the list in case the event is raised off the test thread.
            s.Received += p => { lock (got) got.Add(p); };
            byte[] body = Encoding.UTF8.GetBytes("from the phone");

            Reply r = Send(s, "POST", "/up?k=" + s.Token, "X-Filename: my%20photo.txt\r\n", body);
            Assert.Equal(200, r.Status);
            Assert.Equal("{\"ok\":true}", r.Text);
            // Sending the same name again saves my photo (1).txt instead of overwriting the first
            // file.
            Send(s, "POST", "/up?k=" + s.Token, "X-Filename: my%20photo.txt\r\n", body);
            // This name decodes to ../../x.txt but is saved as x.txt inside the received folder.
            Send(s, "POST", "/up?k=" + s.Token, "X-Filename: ..%2F..%2Fx.txt\r\n", body);
            // The body falls one byte short of its Content-Length, so the server answers 500 and
            // keeps nothing.
            Reply cut = Send(s, "POST", "/up?k=" + s.Token, "X-Filename: cut.txt\r\n", body, true);
            Assert.Equal(500, cut.Status);
            Assert.Equal("{\"ok\":false}", cut.Text);

            string first = Path.Combine(s.ReceivedDir, "my photo.txt");
            Assert.Equal(new[] { first, Path.Combine(s.ReceivedDir, "my photo (1).txt"), Path.Combine(s.ReceivedDir, "x.txt") }, got);
            Assert.Equal("from the phone", File.ReadAllText(first));
            // Exactly three files exist, because the cut-off upload left none.
            Assert.Equal(3, Directory.GetFiles(s.ReceivedDir).Length);
        }
    }
}
