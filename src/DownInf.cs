namespace ncalldn {
    public enum downType { index, file }

    /// <summary>
    /// What a download is: the local file it goes to, its type and its index in the list.
    /// </summary>
    public class DownInf {
        public string mFile;
        public downType mType;
        public int mIdx;

        public DownInf(string file, downType type) : this(file, type, 0) {
        }

        public DownInf(string file, downType type, int idx) {
            mFile = file;
            mType = type;
            mIdx = idx;
        }
    }
}
