namespace DORMEVEL.WinForms
{
    static class ApplicationConfiguration
    {
        /// <summary>
        /// Must run before the first window is created. SetCompatibleTextRenderingDefault throws if
        /// a window already exists.
        /// </summary>
        public static void Initialize()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
#if NETCOREAPP
            System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
#endif
        }
    }
}
