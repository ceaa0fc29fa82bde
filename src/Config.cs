namespace ncalldn.config {
    public static class Prog {
        /// <summary>The caption of every message box.</summary>
        public const string Name = "ncalldn";
    }

    public static class Download {
        /// <summary>The name of the download folder beside the exe.</summary>
        public const string Folder = "download";
    }
}
