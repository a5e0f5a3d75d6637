using System;
using System.Windows.Forms;

namespace FwLoaderUI
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Must run before any control is created, so that visual styles apply to the form.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var form = new MainForm();
            // The form closes itself in its constructor when the loader is not found.
            if (!form.IsDisposed)
            {
                Application.Run(form);
            }
        }
    }
}
