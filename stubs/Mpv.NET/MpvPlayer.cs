/*
 * Plain stand-in for the Mpv.NET library, which wraps libmpv, a video renderer, and which no package
 * registry here serves. It holds only the members that the client calls. It renders and decodes
 * nothing: Load makes the file the current one and raises MediaLoaded (Duration stays zero), and
 * "loadfile <file> append" adds the file to the playlist. Playback events are never raised, as
 * nothing plays.
 */
using System;
using System.Collections.Generic;

namespace Mpv.NET.Player
{
    public enum KeepOpen
    {
        No
    }

    public class MpvPlayerPositionChangedEventArgs : EventArgs
    {
        public TimeSpan NewPosition { get; }
    }

    /// <summary>
    /// The player's command interface: keeps the playlist that loadfile fills.
    /// </summary>
    public class MpvCommands
    {
        private readonly List<string> playlist = new List<string>();

        /// <summary>
        /// Runs "loadfile &lt;file&gt; [append]": alone it makes the file the only and current one,
        /// with append it adds the file after the others.
        /// </summary>
        public void Command(params string[] args)
        {
            if (args.Length < 2 || args[0] != "loadfile")
                throw new NotSupportedException("unsupported command: " + string.Join(" ", args));

            if (args.Length < 3)
                playlist.Clear();
            else if (args[2] != "append")
                throw new NotSupportedException("unsupported loadfile mode: " + args[2]);
            playlist.Add(args[1]);
        }
    }

    public class MpvPlayer : IDisposable
    {
        public MpvCommands mpv = new MpvCommands();

        // The stand-in draws nothing, so it keeps no window handle.
        public MpvPlayer(IntPtr hwnd)
        {
        }

        public int Volume { get; set; }
        public KeepOpen KeepOpen { get; set; }
        public bool AutoPlay { get; set; }
        public TimeSpan Duration { get; }

        public event EventHandler MediaLoaded;
#pragma warning disable CS0067 // raised by playback, which the stand-in does not do
        public event EventHandler MediaFinished;
        public event EventHandler MediaResumed;
        public event EventHandler MediaError;
        public event EventHandler<MpvPlayerPositionChangedEventArgs> PositionChanged;
#pragma warning restore CS0067

        // Nothing is fetched: the stand-in plays nothing, so it loads no hook script.
        public void EnableYouTubeDl(string hookPath)
        {
        }

        public void Load(string path, bool force)
        {
            mpv.Command("loadfile", path);
            MediaLoaded?.Invoke(this, EventArgs.Empty);
        }

        // Holds no native player to release.
        public void Dispose()
        {
        }
    }
}
