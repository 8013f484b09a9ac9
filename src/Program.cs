/*
 * Starts the application with visual styles enabled and runs Form7 as the main window on a
 * single-threaded apartment thread.
 */
using System;
using System.Windows.Forms;
using System.IO.Ports;

namespace SerialBootLoader
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form7());
        }


    }

}
