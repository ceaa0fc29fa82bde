/*
 * Keeps a single UTF-8 log writer open for the life of the program, appending to ncalldn.log
 * beside the exe. init() must run before w() writes anything; until then, and after close(), w()
 * silently drops messages.
 */
namespace ncalldn {
    /// <summary>
    /// Appends one dated line per call of w() to ncalldn.log beside the exe.
    /// </summary>
    public static class Logger {
        private static System.IO.StreamWriter mWriter;

        public static void init() {
            string path =
              System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath)
              + @"\ncalldn.log";
            // Append mode keeps earlier runs' lines, and FileShare.Read lets other processes read
            // the log while it stays open.
            mWriter = new System.IO.StreamWriter(new System.IO.FileStream(path,
              System.IO.FileMode.Append, System.IO.FileAccess.Write,
              System.IO.FileShare.Read), System.Text.Encoding.UTF8);
            // Each line reaches the file at once, so a reader sees progress before the writer is
            // closed.
            mWriter.AutoFlush = true;
        }

        public static void w(string msg) {
            if (mWriter != null) {
                mWriter.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg);
            }
        }

        public static void close() {
            if (mWriter != null) {
                mWriter.Close();
                mWriter = null;
            }
        }
    }
}
