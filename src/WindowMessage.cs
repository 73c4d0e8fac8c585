namespace Mpv.NET.Client
{
    /// <summary>
    /// Window messages that MainWindow.WndProc handles.
    /// </summary>
    public enum WindowMessage
    {
        WM_DESTROY = 0x0002,
        // WM_USER + 86: the message the host sends its commands with, the command in wParam.
        TB_GETPADDING = 0x0456
    }
}
