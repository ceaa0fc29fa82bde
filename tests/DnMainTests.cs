/*
 * Drives ncalldn.exe end to end under mono. Each test instance serves an index and files from an
 * in-memory table over HTTP on a free loopback port, then starts the program with the index URL, a
 * fresh temp target folder and client.exe. It checks ncalldn.log, the target and the download
 * folder beside the exe, and follows progress through the log's "updated. " lines. Windows are
 * found with xwininfo and clicked with xdotool; Dispose kills a leftover process, stops the
 * listener and deletes the target.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace ncalldn.Tests {
    /// <summary>
    /// Runs ncalldn.exe as a user does, against files served on 127.0.0.1, and clicks
    /// its windows through X (under xvfb-run). The tests of one class run one at a time.
    /// </summary>
    public class DnMainTests : System.IDisposable {
        /// <summary>
        /// The blank line between readme.txt and pack.zip is part of the full index the update
        /// tests install.
        /// </summary>
        private static readonly string mFullIndex = "client.exe\nreadme.txt\n\npack.zip\n";
        private static readonly string mExeDir = System.AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string mDnFolder = System.IO.Path.Combine(mExeDir, "download");
        /// <summary>
        /// A new GUID per test instance gives each test its own empty target folder.
        /// </summary>
        private readonly string mTarget = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
          "ncalldn-" + System.Guid.NewGuid().ToString("N"));
        private readonly System.Collections.Generic.Dictionary<string, byte[]> mFiles =
          new System.Collections.Generic.Dictionary<string, byte[]>();
        private readonly System.Net.HttpListener mListener = new System.Net.HttpListener();
        private readonly string mUrl;
        private System.Diagnostics.Process mProc;

        public DnMainTests() {
            System.IO.Directory.CreateDirectory(mTarget);
            // Binding to port 0 lets the system pick a free port; the probe is stopped so the
            // HttpListener can take that port.
            System.Net.Sockets.TcpListener probe =
              new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            mUrl = "http://127.0.0.1:" + port + "/up/index.txt";
            mListener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            mListener.Start();
            // Starts the accept loop; serve re-arms it for each request.
            mListener.BeginGetContext(serve, null);
            mFiles["client.exe"] = System.IO.File.ReadAllBytes(System.IO.Path.Combine(mExeDir, "client.exe"));
            mFiles["readme.txt"] = System.Text.Encoding.UTF8.GetBytes("readme");
            // pack.zip holds a.txt and data/b.txt, each containing its own name, so tests can
            // check that extraction, including a subfolder, lands in the target.
            System.IO.MemoryStream zip = new System.IO.MemoryStream();
            using (ZipOutputStream z = new ZipOutputStream(zip)) {
                foreach (string name in new string[] { "a.txt", "data/b.txt" }) {
                    z.PutNextEntry(new ZipEntry(name));
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(name);
                    z.Write(data, 0, data.Length);
                }
            }
            mFiles["pack.zip"] = zip.ToArray();
        }

        public void Dispose() {
            if (mProc != null && !mProc.HasExited) mProc.Kill();
            mListener.Close();
            System.IO.Directory.Delete(mTarget, true);
        }

        [Xunit.Fact]
        public void updateInstallsEveryListedFileIntoTheTarget() {
            update(mFullIndex, "data/b.txt");
            Xunit.Assert.Equal(mFiles["client.exe"], System.IO.File.ReadAllBytes(inTarget("client.exe")));
            Xunit.Assert.Equal("readme", System.IO.File.ReadAllText(inTarget("readme.txt")));
            Xunit.Assert.Equal("a.txt", System.IO.File.ReadAllText(inTarget("a.txt")));
            Xunit.Assert.Equal("data/b.txt", System.IO.File.ReadAllText(inTarget("data/b.txt")));
            string log = readLog();
            foreach (string name in new string[] { "client.exe", "readme.txt", "a.txt" }) {
                // The log writes the target and name joined by a backslash, so data/b.txt appears
                // as target\data/b.txt.
                Xunit.Assert.Contains("updated. " + mTarget + "\\" + name, log);
            }
        }

        [Xunit.Fact]
        public void runStartsTheClientInTheTargetAndCloses() {
            update(mFullIndex, "data/b.txt");
            click("실행");
            Xunit.Assert.True(mProc.WaitForExit(60000));
            Xunit.Assert.True(waitFor(() => System.IO.File.Exists(inTarget("client.started"))));
            Xunit.Assert.Equal(mTarget, System.IO.File.ReadAllText(inTarget("client.started")).Trim());
            // The download folder is gone after a run, in contrast to the cancel case below.
            Xunit.Assert.False(System.IO.Directory.Exists(mDnFolder));
        }

        [Xunit.Fact]
        public void cancelClosesAndKeepsTheDownloadOnlyWhenUnchecked() {
            update(mFullIndex, "data/b.txt");
            click("취소");
            Xunit.Assert.True(mProc.WaitForExit(60000));
            // With the checkbox in its starting state, cancel removes the download folder.
            Xunit.Assert.False(System.IO.Directory.Exists(mDnFolder));
            update(mFullIndex, "data/b.txt");
            // Clicking the checkbox toggles it, so this cancel keeps the downloaded pack.zip.
            click("다운로드 파일 삭제");
            click("취소");
            Xunit.Assert.True(mProc.WaitForExit(60000));
            Xunit.Assert.True(System.IO.File.Exists(System.IO.Path.Combine(mDnFolder, "pack.zip")));
        }

        [Xunit.Fact]
        public void errorsShowAMessageThenClose() {
            // With no arguments ncalldn shows a message and exits.
            start();
            closeMessage();
            mFiles["index.txt"] = System.Text.Encoding.UTF8.GetBytes("readme.txt\nmissing.txt\n");
            start(mUrl, mTarget, "client.exe");
            closeMessage();
            // missing.txt answers 404, and nothing at all, not even readme.txt, lands in the
            // target.
            Xunit.Assert.Empty(System.IO.Directory.GetFileSystemEntries(mTarget));
            byte[] cut = mFiles["pack.zip"];
            // Cutting the zip to 40 bytes leaves an archive that cannot be read.
            System.Array.Resize(ref cut, 40);
            mFiles["pack.zip"] = cut;
            mFiles["index.txt"] = System.Text.Encoding.UTF8.GetBytes("pack.zip\n");
            start(mUrl, mTarget, "client.exe");
            closeMessage();
            mFiles["index.txt"] = System.Text.Encoding.UTF8.GetBytes("\n../readme.txt\n");
            start(mUrl, mTarget, "client.exe");
            // Keeps clicking 실행 until a window captioned ncalldn appears.
            Xunit.Assert.True(waitFor(() => { click("실행"); return windowId("ncalldn") != null; }));
            closeMessage();
            // The target then holds only readme.txt, so starting client.exe fails with a message
            // and client.started is never written.
            update("readme.txt\n", "readme.txt");
            click("실행");
            closeMessage();
            Xunit.Assert.False(System.IO.File.Exists(inTarget("client.started")));
        }

        /// <summary>Answers a request with the served file of that name, else 404.</summary>
        private void serve(System.IAsyncResult ar) {
            System.Net.HttpListenerContext ctx;
            try {
                // After Dispose closes the listener this throws, and returning ends the accept
                // loop.
                ctx = mListener.EndGetContext(ar);
                // Re-arming before answering lets the next request be accepted while this one is
                // served.
                mListener.BeginGetContext(serve, null);
            } catch (System.Exception) {
                return;
            }
            string[] segments = ctx.Request.Url.Segments;
            byte[] data;
            // Only the last path segment is looked up, so /up/pack.zip (segments "/", "up/",
            // "pack.zip") is served as pack.zip.
            if (mFiles.TryGetValue(segments[segments.Length - 1], out data)) {
                ctx.Response.ContentLength64 = data.Length;
                ctx.Response.OutputStream.Write(data, 0, data.Length);
            } else {
                ctx.Response.StatusCode = 404;
            }
            // Closing also sends a 404 that has no body.
            ctx.Response.Close();
        }

        /// <summary>Starts ncalldn on the index and waits until it logs the last file installed.</summary>
        private void update(string index, string last) {
            mFiles["index.txt"] = System.Text.Encoding.UTF8.GetBytes(index);
            start(mUrl, mTarget, "client.exe");
            // The log line for the last file means the download and install have finished and the
            // window is ready to click.
            Xunit.Assert.True(waitFor(() => readLog().Contains("updated. " + mTarget + "\\" + last)));
        }

        /// <summary>Starts ncalldn.exe from a clean output folder: no download folder, no log.</summary>
        private void start(params string[] args) {
            // Removing download* folders and the log makes each later check reflect only this run.
            foreach (string dir in System.IO.Directory.GetDirectories(mExeDir, "download*")) {
                System.IO.Directory.Delete(dir, true);
            }
            System.IO.File.Delete(System.IO.Path.Combine(mExeDir, "ncalldn.log"));
            // Each argument is wrapped in quotes so paths with spaces reach ncalldn as a single
            // argument.
            mProc = System.Diagnostics.Process.Start("mono",
              "\"" + System.IO.Path.Combine(mExeDir, "ncalldn.exe") + "\" \"" + string.Join("\" \"", args) + "\"");
        }

        private void closeMessage() {
            // Message boxes take the caption ncalldn.
            Xunit.Assert.True(waitFor(() => windowId("ncalldn") != null));
            click("OK");
            Xunit.Assert.True(mProc.WaitForExit(60000));
        }

        private void click(string name) {
            string id = null;
            // id is set inside the lambda on the attempt that finds the window.
            Xunit.Assert.True(waitFor(() => (id = windowId(name)) != null));
            // Clicks 10 pixels in from the window's top-left corner, which falls inside the
            // button.
            run("xdotool", "mousemove --window " + id + " 10 10 click 1");
        }

        /// <summary>The id of the X window of that name (xdotool does not match Korean names).</summary>
        private static string windowId(string name) {
            foreach (string line in run("xwininfo", "-root -tree").Split('\n')) {
                // Tree lines look like 0x3a00007 "OK": (...), so the quoted name followed by a
                // colon selects the line and its first token is the id.
                if (line.Contains("\"" + name + "\":")) return line.Trim().Split(' ')[0];
            }
            return null;
        }

        private static string run(string file, string args) {
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo(file, args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.StandardOutputEncoding = System.Text.Encoding.UTF8;
            using (System.Diagnostics.Process proc = System.Diagnostics.Process.Start(info)) {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe.
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                return output;
            }
        }

        private static bool waitFor(System.Func<bool> done) {
            // Up to 300 tries 200 ms apart, about 60 seconds in all.
            for (int i = 0; i < 300; i++) {
                if (done()) return true;
                System.Threading.Thread.Sleep(200);
            }
            return false;
        }

        private static string readLog() {
            string path = System.IO.Path.Combine(mExeDir, "ncalldn.log");
            // No log yet reads as empty, so waiting checks simply fail until it appears.
            if (!System.IO.File.Exists(path)) return "";
            // ReadWrite sharing is needed because ncalldn may still hold the log open for writing.
            using (System.IO.StreamReader reader = new System.IO.StreamReader(new System.IO.FileStream(path,
              System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))) {
                return reader.ReadToEnd();
            }
        }

        private string inTarget(string name) {
            return System.IO.Path.Combine(mTarget, name);
        }
    }
}
