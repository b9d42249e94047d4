using System;
using System.Windows;

namespace SynoVo.App.Windows;

public partial class ConnectProgressWindow : Window
{
    public ConnectProgressWindow() => InitializeComponent();

    public event EventHandler? CancelRequested;

    /// <summary>
    /// Status is the named TextBlock from the XAML.
    /// </summary>
    public void SetStatus(string text) => Status.Text = text;

    /// <summary>
    /// The window does not close itself; the subscriber decides how to cancel.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => CancelRequested?.Invoke(this, EventArgs.Empty);
}
