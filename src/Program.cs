/*
 * Stores the command-line arguments for the update form, then runs that form as the main window.
 */
using System;
using System.Windows.Forms;

namespace UpdateInstaller
{
    static class Program
    {
        /// <summary>
        /// Expected to hold two entries; see the Next handler.
        /// </summary>
        public static string[] commandLineArgs;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            commandLineArgs = args;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UpdateForm());
        }
    }
}
