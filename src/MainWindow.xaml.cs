/*
 * Hosts an mpv player in a window driven by another program through Win32 messages. The
 * constructor turns command-line name/value pairs into window geometry, the video path, the volume
 * and the window handles kept on the shared App. Window_Loaded then hooks WndProc, posts this
 * window's handle to the controlling window, creates the player in the target window and loads the
 * video. Player events report the duration, whole-second positions and the end of each file.
 * videosNumber counts files still to finish: reaching zero sends exit and ends the process, and
 * each file appended through WndProc adds one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Mpv.NET.Player;

namespace Mpv.NET.Client
{
    /// <summary>
    /// Logique d'interaction pour MainWindow.xaml
    /// </summary>

    public partial class MainWindow
    {
        [DllImport("user32.dll")]
        public static extern int SendMessage(int hWnd,          // handle to destination window
          uint Msg,             // message
          int wParam,  // first message parameter
          int lParam   // second message parameter
          );

        /// <summary>
        /// PostMessage queues the message and returns without waiting for the target window to
        /// process it, so position reports do not block the player callback.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int PostMessage(int hWnd,          // handle to destination window
          uint Msg,             // message
          int wParam,  // first message parameter
          int lParam   // second message parameter
          );


        
        /// <summary>
        /// Created in Window_Loaded and used afterwards by WndProc, to append files, and by
        /// WindowOnClosing, to dispose it.
        /// </summary>
        private static MpvPlayer player;
        private int volume = 100;
        /// <summary>
        /// Files still to finish: OnMediaFinished decrements it and each file appended in WndProc
        /// increments it.
        /// </summary>
        private int videosNumber = 1;
        /// <summary>
        /// Starts at -1 so the first reported position, even 0 s, differs from it and is sent.
        /// </summary>
        private int lastPos = -1;
        private string videoPath;
        private bool keepOnTop;
        /// <summary>
        /// Shared App instance holding the controller handles and numPartie, read by every handler
        /// here.
        /// </summary>
        public static App myApp;

        /// <summary>
        /// Relative path, so it is resolved against the process's current directory.
        /// </summary>
        private const string ytdlHookPath = "LIB\\ytdl_hook.lua";

        public MainWindow()
        {
            InitializeComponent();

            // on recupere la reference de l'application systeme
            myApp = System.Windows.Application.Current as App;
            string value; // utilisee dans les tryGet

            // on analyse la ligne de commande
            Dictionary<string, string> argDictionary = new Dictionary<string, string>();
            string[] args = Environment.GetCommandLineArgs();
            // Arguments are read as pairs after the executable name: "--x 100 --volume 50" yields
            // {"--x":"100", "--volume":"50"}. Names are lowercased and values kept as given, and a
            // repeated name makes Add throw.
            for (int i = 1; i < args.Length; i += 2)
            {
                argDictionary.Add(args[i].ToLower(), args[i + 1]);
            }

            // on affecte les valeurs
            if (argDictionary.TryGetValue("--width", out value))
                Width = 1;
            if (argDictionary.TryGetValue("--height", out value))
                Height = 1;
            // int.Parse throws on a non-numeric value, which aborts the constructor.
            if (argDictionary.TryGetValue("--x", out value))
                Left = int.Parse(value);
            if (argDictionary.TryGetValue("--y", out value))
                Top = int.Parse(value);
            if (argDictionary.TryGetValue("--video", out value))
                videoPath = value;
            if (argDictionary.TryGetValue("--volume", out value))
                volume = int.Parse(value);
            if (argDictionary.TryGetValue("--on-top", out value))
                keepOnTop = int.Parse(value) == 1;
            if (argDictionary.TryGetValue("--player", out value))
                myApp.playerWindowHandle = int.Parse(value);
            if (argDictionary.TryGetValue("--window", out value))
                myApp.windowHandle = int.Parse(value);
            if (argDictionary.TryGetValue("--nts9", out value))
                myApp.numPartie = int.Parse(value);
            if (argDictionary.TryGetValue("--videosnumber", out value))
                videosNumber = int.Parse(value);

            // si windowHandle est a zero alors la fenetre n'a pas de parent et il faut lui donner la valeur de playerWindowHandle
            if (myApp.windowHandle == 0)
                myApp.windowHandle = myApp.playerWindowHandle;

            // on verifie si on a l'autorisation d'ecrire le fichier debug
            myApp.verifieDebug();

            myApp.AjouteDebug("");
            myApp.AjouteDebug("video=" + videoPath + " dx=" + Left + " dy=" + Top + " width=" + Width + " Height=" + Height +
                               " volume=" + volume +
                              " player handle=" + myApp.playerWindowHandle +
                              " window handle=" + myApp.windowHandle + " numPartie=" + myApp.numPartie + " videosNumber=" + videosNumber);

            // A zero width or height falls back to 800 x 600.
            if (Width == 0 || Height == 0)
            {
                Width = 800;
                Height = 600;
            }

            ShowInTaskbar = false;

        }

        private void OnMediaLoaded(object sender, EventArgs e)
        {
            myApp.AjouteDebug("media loaded" + sender.ToString());

            if (sender is MpvPlayer)
            {
                var player = sender as MpvPlayer;
                var duration = player.Duration;
                int millisec = 0;
                // A zero duration is reported as 0 ms, and 90.5 s is reported as 90500 ms.
                if (duration.TotalSeconds != 0)
                    millisec = (int)duration.TotalMilliseconds;
                myApp.AjouteDebug("duration=" + millisec.ToString() + " ms");
                myApp.sendDuration(millisec);
            }



        }
        private void OnMediaFinished(object sender, EventArgs e)
        {
            myApp.AjouteDebug("media finished received videosNumber=" + videosNumber);

            // Example: started with 2, the first finish leaves 1 and asks for the next file, and
            // the second leaves 0, sends exit and terminates the process.
            videosNumber--;
            if (videosNumber == 0)
            {
                myApp.AjouteDebug("media finished received1");

                myApp.sendExit();
                Environment.Exit(0);
            }
            else
            {
                myApp.sendNext();
            }
        }

        private void OnMediaResumed(object sender, EventArgs e)
        {
            myApp.AjouteDebug("media resumed received");
        }

        private void OnMediaError(object sender, EventArgs e)
        {
            myApp.AjouteDebug("media error received");
        }

        private void OnPositionChanged(object sender, MpvPlayerPositionChangedEventArgs e)
        {
            // Truncates to whole seconds (12.9 s gives 12), so several position events within one
            // second produce a single message.
            int position = (int)e.NewPosition.TotalSeconds;

            if (position != lastPos)
            {
                lastPos = position;
                myApp.AjouteDebug("position: " + position + "s");

                // transmet au TVTools l'information de la position en seconde
                int wparam = (myApp.numPartie * 256) + 4;
                PostMessage(myApp.playerWindowHandle, 0x0476 /* WM_PVP_PLAYERTATUS */, wparam, position);
            }
        }


        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // recupere l'handle de la fenetre MPVLib
            var source = PresentationSource.FromVisual(this) as HwndSource;

            // The hook is added before the handle is announced, so commands the controller sends
            // back are seen by WndProc.
            if (source != null) // ajoute le hook permettant d'intercepter les messages reçus
                source.AddHook(WndProc); 

            // informe le TVTools de l'handle de MPVLib
            int wparam = myApp.numPartie * 256;
            PostMessage(myApp.playerWindowHandle, 0x0476 /* WM_PVP_PLAYERTATUS */, wparam, source.Handle.ToInt32()); // transmet la valeur

            // initie le player MPV
            player = new MpvPlayer(new IntPtr(myApp.windowHandle)) { Volume = volume, KeepOpen = Mpv.NET.Player.KeepOpen.No, AutoPlay = true };
            player.MediaLoaded += OnMediaLoaded;
            player.PositionChanged += OnPositionChanged;
            player.MediaFinished += OnMediaFinished;
            player.MediaResumed += OnMediaResumed;
            player.MediaError += OnMediaError;
            player.EnableYouTubeDl(ytdlHookPath);
            player.Load(videoPath, false);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {

            var message = (WindowMessage)msg;
            var wparam = wParam.ToInt32();


            switch (message)
            {

                // WM_DESTROY is marked handled and otherwise ignored.
                case (WindowMessage.WM_DESTROY):
                    handled = true;
                    break;

                // wParam selects the command: 1 closes the window, 2 appends the next file, and
                // any other value is only logged.
                case (WindowMessage.TB_GETPADDING):
                    switch (wparam)
                    {
                        case 1:
                            myApp.AjouteDebug("received close command from TVTools");
                            Close();
                            break;
                        case 2:
                            myApp.AjouteDebug("received next file");
                            try
                            {
                                // The whole file content is used as the path, exactly as read.
                                var sr = new System.IO.StreamReader("nextFile.txt", System.Text.Encoding.Default);
                                var newfile = sr.ReadToEnd();
                                sr.Close();
                                sr.Dispose();
                                myApp.AjouteDebug("newfile=" + newfile);
                                // "append" adds the file to mpv's playlist without interrupting
                                // the current one. The count rises only after the command returns,
                                // so a read or command failure leaves it unchanged.
                                player.mpv.Command(new string[] { "loadfile", newfile, "append" }); // ajoute le fichier a la liste des fichiers a jouer
                                videosNumber++;
                            }
                            catch (Exception ex)
                            {
                                myApp.AjouteDebug("next file error: " + ex.Message);
                            }
                            break;

                        default:
                            myApp.AjouteDebug("received command from TVTools com=" + wparam);
                            break;
                    }
                    handled = true;
                    break;

                default:
                    handled = false;
                    break;
            }

            // Zero is returned for every message; only the handled flag differs.
            return IntPtr.Zero;
        }

        private void WindowOnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            myApp.AjouteDebug("WindowOnClosing");
            // Tells the controller the player is exiting, then releases the player.
            myApp.sendExit();
            player.Dispose();
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // keepOnTop comes from --on-top 1, and Topmost is reasserted whenever the window loses
            // activation or keyboard focus.
            if (!keepOnTop)
                return;
            Window window = (Window)sender;
            window.Topmost = true;
        }

        private void Window_PreviewLostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            if (!keepOnTop)
                return;
            Window window = (Window)sender;
            window.Topmost = true;
        }

        /// <summary>
        /// Logging only; the exit notice and player disposal happen in WindowOnClosing.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            myApp.AjouteDebug("WindowClosed");
        }
    }
}
