namespace ElneTo.UI
{
    /// <summary>How a <see cref="WebWindow"/> sits on screen.</summary>
    public enum WindowKind
    {
        Framed,     // a normal resizable window with a title bar
        Popup,      // a borderless tool window (the quick panel)
        Toast       // a borderless tool window that never takes the focus
    }
}
