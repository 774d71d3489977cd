namespace DesktopReader
{
    /// <summary>
    /// Hands a message from a device thread to the window's thread (Invoke).
    /// </summary>
    delegate void ReaderDelegate(string msg);
}
