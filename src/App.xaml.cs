/*
 * Reports this client's lifecycle to a host player window by posting WM_USER+118 messages, and
 * keeps a debug log file. Each message's wParam packs numPartie with a command code in its low
 * byte. Both the normal exit handler and the unhandled-error handler post the quit command.
 * verifieDebug must run before AjouteDebug: it builds the log path from numPartie, and until then
 * every write fails silently.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;

namespace Mpv.NET.Client
{
    /// <summary>
    /// Logique d'interaction pour App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Identifies this client to the host: it fills the high part of every wParam and names the
        /// log file.
        /// </summary>
        public int numPartie;
        public int playerWindowHandle;
        public int windowHandle;
        private string logfile = "";
        private bool exitFL = false;

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(
            int hWnd,
            uint Msg,
            int wParam,
            int lParam);

        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        public static extern int PostMessage(
            int hWnd,
            uint Msg,
            int wParam,
            int lParam);
        /// <summary>
        /// Logs the error, tells the host to quit unless sendExit already did, then ends the
        /// process with code 0.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            string mes = string.Format("DispatcherUnhandledException: Exception occurs in {0}", e.Exception.Message);
            AjouteDebug(mes);
            AjouteDebug(e.Exception.StackTrace);
            // Marking the exception handled stops WPF's default crash dialog, so the explicit exit
            // below decides how the process ends.
            e.Handled = true;

            if (!exitFL)
            {
                // For example, numPartie 3 gives 3*256+1 = 769 for the quit command, so command
                // codes must stay below 256.
                int numcmd = this.numPartie * 256 + 1;
                App.PostMessage(this.playerWindowHandle, 0x0476 /*WM_USER+118*/, numcmd, 0);
            }

            Environment.Exit(0);
        }

        private void Application_Exit(object sender, System.Windows.ExitEventArgs e)
        {
            AjouteDebug("quit app1");
            sendExit();
            AjouteDebug("quit app");
        }

        public void sendExit()
        {
            try
            {
                if (exitFL)                 
                    return;
                int numcmd = this.numPartie * 256 + 1;
                App.PostMessage(this.playerWindowHandle, 0x0476 /*WM_USER+118*/, numcmd, 0);
                AjouteDebug("sendExit to player");
                // The flag is set only after a successful post, so if the call throws, a later
                // call tries again.
                exitFL = true;
            }
            catch { }
        }

        public void sendNext()
        {
            try { 
                int numcmd = this.numPartie * 256 + 52;
                App.PostMessage(this.playerWindowHandle, 0x0476 /*WM_USER+118*/, numcmd, 0);
                AjouteDebug("sendnext to player");
            }
            catch { }
        }

        public void sendDuration(int duration)
        {
            try
            {
                int numcmd = this.numPartie * 256 + 53;
                // The duration travels in lParam, with command 53 in the low byte of wParam.
                App.PostMessage(this.playerWindowHandle, 0x0476 /*WM_USER+118*/, numcmd, duration);
                AjouteDebug("sendDuration to player");
            }
            catch { }
        }

        public void verifieDebug()
        {
            try
            {
                // For example, numPartie 2 gives log_2.txt, resolved against the current
                // directory.
                if (this.logfile == "")
                    this.logfile = "log_" + this.numPartie.ToString() + ".txt";
                if (File.Exists(this.logfile))
                    if (new FileInfo(this.logfile).Length > 10485760)
                        File.Delete(this.logfile);
            }
            catch { }
        }

        public void AjouteDebug(string mes)
        {
            try
            {
                string path = this.logfile;
                StreamWriter logWriter;
                if (File.Exists(path))
                {
                    logWriter = File.AppendText(path);
                }
                else
                {
                    logWriter = File.CreateText(path);
                }
                // Each call opens the file, writes one timestamped line and closes it, so no
                // handle stays open between calls.
                logWriter.WriteLine(DateTime.Now.ToString() + ":" + mes);
                logWriter.Flush();
                logWriter.Close();
                logWriter.Dispose();

            }
            catch { };
        }

    }

}
