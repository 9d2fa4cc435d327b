/*
 * Runs a small HTTP/1.1 server that answers one request per TCP connection, each on its own
 * background thread. Handle reads the request line and headers, then routes by method and path.
 * The host page is served only to loopback clients. The phone page, file list, downloads and
 * uploads each require the random Token in query parameter k, which the phone gets from MobileUrl.
 * Shared files live in a list guarded by gate, and uploads land in ReceivedDir. After each saved
 * upload the Received event fires.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BearDrop
{
    // A shared item on the PC
    internal class SharedFile
    {
        /// <summary>
        /// A random 10-character token from MakeToken; phones download by it at /dl/&lt;Id&gt;, so
        /// the disk path never appears in a URL.
        /// </summary>
        public string Id;
        public string Name;
        public string Path;
        /// <summary>
        /// Captured when the file is added; the download sends the length of the file as it is when
        /// served.
        /// </summary>
        public long Size;
    }

    // Tiny built-in HTTP server: phone page, QR token pairing and two-way file transfer
    internal class Server
    {
        // Preferred fixed port range; the OS picks a port if all are taken.
        public const int FirstPort = 18650;
        public const int LastPort = 18659;

        TcpListener listener;
        /// <summary>
        /// Volatile because Stop writes it on the caller's thread while AcceptLoop reads it on the
        /// accept thread.
        /// </summary>
        volatile bool running;
        public int Port { get; private set; }
        /// <summary>
        /// Made once per Server instance, so it changes only when a new Server is built.
        /// </summary>
        public string Token { get; private set; }
        public bool Running { get { return running; } }
        public string ReceivedDir; // where phone uploads go

        readonly List<SharedFile> shared = new List<SharedFile>();
        /// <summary>
        /// Guards the shared list and also serializes upload file creation in ReceiveUpload.
        /// </summary>
        readonly object gate = new object();

        /// <summary>
        /// Both embedded resources are read once in the constructor and reused for every request.
        /// </summary>
        byte[] appHtml;
        byte[] qrJs;

        public Server()
        {
            Token = MakeToken(12);
            appHtml = ReadResource("app.html");
            qrJs = ReadResource("qrcode.js");
            ReceivedDir = DefaultReceivedDir();
        }

        // Default upload target: Downloads first, Desktop second.
        static string DefaultReceivedDir()
        {
            string parent;
            try
            {
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string dl = Path.Combine(home, "Downloads");
                parent = Directory.Exists(dl)
                    ? dl
                    : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }
            catch
            {
                parent = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }
            // Keep a BearDrop subfolder under whatever parent we chose
            string d = Path.Combine(parent, "BearDrop");
            try { Directory.CreateDirectory(d); } catch { }
            return d;
        }

        static byte[] ReadResource(string name)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream s = asm.GetManifestResourceStream(name))
            {
                // A missing resource yields an empty array, so the matching route answers with an
                // empty body rather than failing.
                if (s == null) return new byte[0];
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Builds n characters from a 55-character set. Random bytes at or above limit are dropped
        /// so every character is equally likely.
        /// </summary>
        static string MakeToken(int n)
        {
            const string cs = "abcdefghjkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            StringBuilder sb = new StringBuilder();
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                byte[] one = new byte[1];
                // With 55 characters, 256 / 55 is 4, so limit is 220. Bytes 0 to 219 map evenly,
                // four bytes per character, and bytes 220 to 255 are redrawn.
                int limit = cs.Length * (256 / cs.Length);
                while (sb.Length < n)
                {
                    rng.GetBytes(one);
                    if (one[0] >= limit) continue;
                    sb.Append(cs[one[0] % cs.Length]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// A second call while running does nothing. After Stop, listener is null again, so the
        /// port scan starts over.
        /// </summary>
        public void Start()
        {
            if (running) return;
            for (int p = FirstPort; p <= LastPort; p++)
            {
                // Stops the scan at the first port that bound successfully.
                if (listener != null) break;
                try
                {
                    TcpListener l = new TcpListener(IPAddress.Any, p);
                    l.Start();
                    listener = l;
                    Port = p;
                }
                catch (SocketException) { }
            }
            // This Start is outside any try, so a failure here reaches the caller with running
            // still false.
            if (listener == null)
            {
                // Last resort: let the OS pick a free port
                listener = new TcpListener(IPAddress.Any, 0);
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            }
            running = true;
            // The accept thread gets its own reference, so Stop clearing the field does not affect
            // the loop that is already running.
            TcpListener loopListener = listener;
            Thread t = new Thread(delegate() { AcceptLoop(loopListener); });
            t.IsBackground = true;
            t.Name = "BearDrop";
            t.Start();
        }

        public void Stop()
        {
            // The flag is cleared first. Stopping the listener then makes a blocked
            // AcceptTcpClient throw, and AcceptLoop exits through its catch.
            running = false;
            if (listener != null)
            {
                try { listener.Stop(); }
                catch { }
                listener = null;
            }
        }

        void AcceptLoop(TcpListener l)
        {
            while (running)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); }
                catch { break; }
                // Each connection gets its own background thread. Any exception from Handle is
                // swallowed, so one bad request cannot end the accept loop.
                Thread t = new Thread(delegate() { try { Handle(c); } catch { } });
                t.IsBackground = true;
                t.Start();
            }
        }

        // ----- sharing API (thread safe) -----

        public void AddShared(string path)
        {
            // A path that does not exist, or one already shared under a case-insensitive match, is
            // ignored. Any error is swallowed.
            try
            {
                FileInfo f = new FileInfo(path);
                if (!f.Exists) return;
                lock (gate)
                {
                    foreach (SharedFile e in shared)
                        if (string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase)) return;
                    shared.Add(new SharedFile { Id = MakeToken(10), Name = f.Name, Path = path, Size = f.Length });
                }
            }
            catch { }
        }

        public void ClearShared() { lock (gate) { shared.Clear(); } }

        public List<SharedFile> SharedSnapshot()
        {
            // Copies the list under the lock so callers can iterate without holding gate. The
            // SharedFile objects themselves are not copied.
            lock (gate) { return new List<SharedFile>(shared); }
        }

        // ----- networking -----

        // All local IPv4s, LAN addresses first.
        public static List<string> LocalIPs()
        {
            List<string> ips = new List<string>();
            List<string> others = new List<string>();
            try
            {
                // Keeps only IPv4 addresses and drops loopback and 169.254 link-local ones.
                // Private-looking prefixes go into ips, everything else into others.
                IPHostEntry he = Dns.GetHostEntry(Dns.GetHostName());
                foreach (IPAddress a in he.AddressList)
                {
                    if (a.AddressFamily != AddressFamily.InterNetwork) continue;
                    string s = a.ToString();
                    if (s.StartsWith("127.") || s.StartsWith("169.254.")) continue;
                    // Any address starting with "172." counts as LAN here, not just the 172.16 to
                    // 172.31 range.
                    if (s.StartsWith("192.168.") || s.StartsWith("10.") || s.StartsWith("172.")) ips.Add(s);
                    else others.Add(s);
                }
            }
            catch { }
            ips.AddRange(others);
            // With no usable address the list still has one entry, so BestHost never indexes an
            // empty list.
            if (ips.Count == 0) ips.Add("127.0.0.1");
            return ips;
        }

        public string BestHost() { return LocalIPs()[0]; }

        public string MobileUrl() { return "http://" + BestHost() + ":" + Port + "/m?k=" + Token; }

        // ----- HTTP handling -----

        void Handle(TcpClient client)
        {
            // Receive timeout is 2 minutes and send timeout 10 minutes, so a stalled client
            // eventually frees its thread.
            client.ReceiveTimeout = 120000;
            client.SendTimeout = 600000;
            using (NetworkStream ns = client.GetStream())
            using (BufferedStream bs = new BufferedStream(ns))
            {
                // The request line must have at least a method and a target separated by spaces.
                // Otherwise the connection closes with no response.
                string req = ReadLine(bs);
                if (req == null) return;
                string[] parts = req.Split(' ');
                if (parts.Length < 2) return;
                string method = parts[0];
                string target = parts[1];

                Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string line;
                // Reads until the blank line that ends the headers. Lines without a colon, or with
                // one at position 0, are skipped. A repeated header keeps its last value.
                while ((line = ReadLine(bs)) != null && line.Length > 0)
                {
                    int idx = line.IndexOf(':');
                    if (idx > 0)
                        headers[line.Substring(0, idx).Trim()] = line.Substring(idx + 1).Trim();
                }

                string path = target;
                string query = "";
                int qi = target.IndexOf('?');
                if (qi >= 0) { path = target.Substring(0, qi); query = target.Substring(qi + 1); }
                Dictionary<string, string> q = ParseQuery(query);
                // Taken from the socket's remote endpoint, not from any header.
                bool loopback = IsLoopback(client);

                // Host page: local PC only.
                if (method == "GET" && (path == "/" || path == "/index.html"))
                {
                    // The host page carries the token and phone URL, so it is only served to this
                    // computer.
                    if (!loopback) { WriteStatus(bs, 403, "Forbidden"); return; }
                    ServePage(bs, "host");
                    return;
                }

                // Phone page and phone API: QR token only.
                if (method == "GET" && path == "/m")
                {
                    if (!CheckToken(q)) { WriteStatus(bs, 403, "Forbidden"); return; }
                    ServePage(bs, "mobile");
                    return;
                }
                // The QR script needs neither the token nor loopback, so the host page can load
                // it.
                if (method == "GET" && path == "/qrcode.js")
                {
                    WriteBytes(bs, 200, "application/javascript; charset=utf-8", qrJs, null);
                    return;
                }
                if (method == "GET" && path == "/list")
                {
                    if (!CheckToken(q)) { WriteStatus(bs, 403, "Forbidden"); return; }
                    byte[] b = Encoding.UTF8.GetBytes(ListJson());
                    WriteBytes(bs, 200, "application/json; charset=utf-8", b, null);
                    return;
                }
                if (method == "GET" && path.StartsWith("/dl/"))
                {
                    if (!CheckToken(q)) { WriteStatus(bs, 403, "Forbidden"); return; }
                    // The part after "/dl/" is the SharedFile Id.
                    ServeDownload(bs, path.Substring(4));
                    return;
                }
                if (method == "POST" && path == "/up")
                {
                    if (!CheckToken(q)) { WriteStatus(bs, 403, "Forbidden"); return; }
                    ReceiveUpload(bs, headers);
                    return;
                }
                // Any other method or path, including a known path with the wrong method, ends
                // here.
                WriteStatus(bs, 404, "Not Found");
            }
        }

        bool CheckToken(Dictionary<string, string> q)
        {
            string k;
            // Key lookup is case-insensitive because ParseQuery uses OrdinalIgnoreCase, but the
            // value must match Token exactly.
            return q.TryGetValue("k", out k) && k == Token;
        }

        // Loopback: request comes from this computer (host page access)
        static bool IsLoopback(TcpClient c)
        {
            try
            {
                IPEndPoint ep = c.Client.RemoteEndPoint as IPEndPoint;
                if (ep == null) return false;
                return IPAddress.IsLoopback(ep.Address);
            }
            catch { return false; }
        }

        void ServePage(BufferedStream bs, string role)
        {
            string html = Encoding.UTF8.GetString(appHtml);
            // Gives the page script its role, the token and the phone URL.
            string inject = "<script>window.BD={role:\"" + role + "\",token:\"" + Token + "\",mobileUrl:\"" + MobileUrl() + "\"};</script>";
            // If the page has no placeholder, it is served unchanged.
            html = html.Replace("<!--BD_INJECT-->", inject);
            byte[] body = Encoding.UTF8.GetBytes(html);
            WriteBytes(bs, 200, "text/html; charset=utf-8", body, null);
        }

        string ListJson()
        {
            List<SharedFile> l = SharedSnapshot();
            StringBuilder sb = new StringBuilder();
            sb.Append('[');
            for (int i = 0; i < l.Count; i++)
            {
                SharedFile f = l[i];
                if (i > 0) sb.Append(',');
                // The Id is written without escaping because MakeToken only yields letters and
                // digits. The name goes through JsonStr.
                sb.Append("{\"id\":\"").Append(f.Id).Append("\",\"name\":").Append(JsonStr(f.Name)).Append(",\"size\":").Append(f.Size).Append('}');
            }
            sb.Append(']');
            return sb.ToString();
        }

        void ServeDownload(BufferedStream bs, string id)
        {
            SharedFile f = null;
            // Looks up the Id under the lock. The file is then opened outside it, so slow
            // downloads do not block sharing or uploads.
            lock (gate)
            {
                foreach (SharedFile e in shared)
                    if (e.Id == id) { f = e; break; }
            }
            if (f == null || !File.Exists(f.Path)) { WriteStatus(bs, 404, "Not Found"); return; }
            FileStream fs;
            // FileShare.Read lets other readers open the file during the transfer. If the open
            // fails, the client gets 404.
            try { fs = new FileStream(f.Path, FileMode.Open, FileAccess.Read, FileShare.Read); }
            catch { WriteStatus(bs, 404, "Not Found"); return; }
            using (fs)
            {
                long len = fs.Length;
                string asciiName = ToAscii(f.Name);
                List<string> extra = new List<string>();
                // Sends both an ASCII fallback name and the UTF-8 percent-encoded name, so clients
                // that understand filename* get the exact name.
                extra.Add("Content-Disposition: attachment; filename=\"" + asciiName + "\"; filename*=UTF-8''" + Rfc5987(f.Name));
                WriteHead(bs, 200, "application/octet-stream", len, extra);
                byte[] buf = new byte[64 * 1024];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                    bs.Write(buf, 0, n);
                bs.Flush();
            }
        }

        void ReceiveUpload(BufferedStream bs, Dictionary<string, string> headers)
        {
            string name = "file.bin";
            string xf;
            // X-Filename is URL-decoded, then cut to its last path segment by SafeName.
            if (headers.TryGetValue("X-Filename", out xf) && xf.Length > 0)
                name = UrlDecode(xf);
            name = SafeName(name);
            long len = 0;
            string cl;
            // A missing or unparsable Content-Length leaves len at 0, which saves an empty file.
            if (headers.TryGetValue("Content-Length", out cl)) long.TryParse(cl, out len);

            string savePath = null;
            bool ok = true;
            try
            {
                Directory.CreateDirectory(ReceivedDir);
                FileStream fs;
                // The name is chosen and the file created under one lock, so two uploads of the same
                // name at once get different paths.
                lock (gate)
                {
                    savePath = UniquePath(Path.Combine(ReceivedDir, name));
                    fs = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None);
                }
                using (fs)
                {
                    byte[] buf = new byte[64 * 1024];
                    long left = len;
                    while (left > 0)
                    {
                        int want = (int)Math.Min(left, buf.Length);
                        // Reads from bs, not the NetworkStream, because the BufferedStream may
                        // already hold body bytes read along with the headers.
                        int r = bs.Read(buf, 0, want);
                        // An early end of stream fails the upload, so a cut-off file is not kept.
                        if (r <= 0) throw new IOException("upload cut off");
                        fs.Write(buf, 0, r);
                        left -= r;
                    }
                }
            }
            catch
            {
                ok = false;
                // Removes the partial file. Any failure of the delete is ignored.
                try { File.Delete(savePath); } catch { }
            }
            // Fires on the connection's thread, before the response is written, and only for a
            // complete upload.
            if (ok && Received != null) Received(savePath);
            WriteBytes(bs, ok ? 200 : 500, "application/json; charset=utf-8",
                Encoding.UTF8.GetBytes(ok ? "{\"ok\":true}" : "{\"ok\":false}"), null);
        }

        /// <summary>
        /// Handlers receive the full saved path, which may carry a " (n)" suffix from UniquePath.
        /// </summary>
        public event Action<string> Received;

        // ----- helpers -----

        static string SafeName(string n)
        {
            // Backslashes become slashes, so only the last segment of either kind is kept. For
            // example, "a\\b/c.txt" becomes "c.txt".
            n = n.Replace("\\", "/");
            int i = n.LastIndexOf('/');
            if (i >= 0) n = n.Substring(i + 1);
            foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            n = n.Trim();
            if (n.Length == 0) n = "file.bin";
            // Names longer than 180 characters are cut to their first 180, which can drop the
            // extension.
            if (n.Length > 180) n = n.Substring(0, 180);
            return n;
        }

        /// <summary>
        /// For example, if "photo.jpg" exists, this tries "photo (1).jpg", then "photo (2).jpg",
        /// and so on up to 9999. If all are taken, it returns p unchanged.
        /// </summary>
        static string UniquePath(string p)
        {
            if (!File.Exists(p)) return p;
            string dir = Path.GetDirectoryName(p);
            string baseName = Path.GetFileNameWithoutExtension(p);
            string ext = Path.GetExtension(p);
            for (int i = 1; i < 10000; i++)
            {
                string c = Path.Combine(dir, baseName + " (" + i + ")" + ext);
                if (!File.Exists(c)) return c;
            }
            return p;
        }

        static string JsonStr(string s)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') { sb.Append('\\').Append(c); }
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
            return sb.ToString();
        }

        static string ToAscii(string s)
        {
            StringBuilder sb = new StringBuilder();
            // Non-ASCII characters, quotes and backslashes become '_', so "报告.pdf" becomes
            // "__.pdf". An empty or blank result falls back to "download".
            foreach (char c in s) sb.Append(c < 128 && c != '"' && c != '\\' ? c : '_');
            string r = sb.ToString().Trim();
            return r.Length > 0 ? r : "download";
        }

        static string Rfc5987(string s)
        {
            // Percent-encodes each UTF-8 byte outside A-Z, a-z, 0-9 and "-._~". For example, "a
            // b.txt" becomes "a%20b.txt", and one Chinese character becomes three %XX groups.
            byte[] b = Encoding.UTF8.GetBytes(s);
            StringBuilder sb = new StringBuilder();
            foreach (byte c in b)
            {
                char ch = (char)c;
                bool safe = (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')
                    || ch == '-' || ch == '.' || ch == '_' || ch == '~';
                if (safe) sb.Append(ch);
                else sb.Append('%').Append(c.ToString("X2"));
            }
            return sb.ToString();
        }

        static Dictionary<string, string> ParseQuery(string q)
        {
            // Keys are case-insensitive and a later duplicate overwrites an earlier one. A pair
            // with no '=' gets an empty value.
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(q)) return d;
            foreach (string pair in q.Split('&'))
            {
                if (pair.Length == 0) continue;
                int i = pair.IndexOf('=');
                string k = i >= 0 ? pair.Substring(0, i) : pair;
                string v = i >= 0 ? pair.Substring(i + 1) : "";
                d[UrlDecode(k)] = UrlDecode(v);
            }
            return d;
        }

        static string UrlDecode(string s)
        {
            // '+' becomes a space before unescaping. If unescaping throws, the raw text is
            // returned.
            try { return Uri.UnescapeDataString(s.Replace('+', ' ')); }
            catch { return s; }
        }

        /// <summary>
        /// Each byte becomes one char, LF ends the line and CR is dropped. Null comes back only
        /// when the stream ends before any byte. An empty string means a blank line.
        /// </summary>
        static string ReadLine(Stream s)
        {
            StringBuilder sb = new StringBuilder();
            int b;
            bool any = false;
            while ((b = s.ReadByte()) != -1)
            {
                any = true;
                if (b == 10) break;
                if (b != 13) sb.Append((char)b);
            }
            if (!any) return null;
            return sb.ToString();
        }

        static void WriteHead(Stream s, int code, string ctype, long len, List<string> extra)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(code).Append(' ').Append(Reason(code)).Append("\r\n");
            sb.Append("Content-Type: ").Append(ctype).Append("\r\n");
            // A negative length leaves out Content-Length. Every shown caller passes a real
            // length.
            if (len >= 0) sb.Append("Content-Length: ").Append(len).Append("\r\n");
            sb.Append("Cache-Control: no-store\r\n");
            // Each connection serves one request and is then closed by Handle's using blocks.
            sb.Append("Connection: close\r\n");
            if (extra != null)
                foreach (string h in extra) sb.Append(h).Append("\r\n");
            sb.Append("\r\n");
            byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
            s.Write(bytes, 0, bytes.Length);
        }

        static void WriteBytes(Stream s, int code, string ctype, byte[] body, List<string> extra)
        {
            // The header and body go out together and are flushed, since bs is buffered.
            WriteHead(s, code, ctype, body.Length, extra);
            s.Write(body, 0, body.Length);
            s.Flush();
        }

        static void WriteStatus(Stream s, int code, string msg)
        {
            WriteBytes(s, code, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(msg), null);
        }

        static string Reason(int c)
        {
            if (c == 200) return "OK";
            if (c == 403) return "Forbidden";
            if (c == 404) return "Not Found";
            if (c == 500) return "Internal Server Error";
            // Codes not listed here also get "OK" as their reason text.
            return "OK";
        }
    }
}
