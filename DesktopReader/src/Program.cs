/*
 * Starts the Windows Forms application with a MainWindow, letting only one instance run at a time
 * by means of a named mutex.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace DesktopReader
{    
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            bool createdNew;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // createdNew is false when another process already holds this name, so this instance
            // shows a message and exits.
            Mutex mutex = new Mutex(true, "DesktopReaderTrayApplication", out createdNew);
            if (!createdNew)
            {
                MessageBox.Show("Another instance is already running.");
                return;
            }            
            Application.Run(new MainWindow());
            // Keeps the mutex reachable until Run returns, so garbage collection cannot release it
            // while the window is open.
            GC.KeepAlive(mutex);
        }
    }
}
