namespace ncalldn {
    static class Program {
        /// <summary>
        /// The start of ncalldn: runs the DnMain form, which reads its own arguments.
        /// </summary>
        [System.STAThread]
        static void Main() {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.Run(new DnMain());
        }
    }
}
