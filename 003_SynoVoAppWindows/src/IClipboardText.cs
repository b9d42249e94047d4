namespace SynoVo.App.Windows;

/// <summary>
/// Reads and writes clipboard text.
/// </summary>
public interface IClipboardText
{
    /// <summary>
    /// Implementations decide what is returned when the clipboard holds no text.
    /// </summary>
    string Read();
    void Write(string text);
}
