using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using System;
using Windows.System;
using Task = System.Threading.Tasks.Task;

namespace RalteNor.Client.Views;

public sealed partial class SharingPage : Page
{
    /// <summary>
    /// Shared by the clipboard copy, the e-mail body and the e-mail fallback, so all three always
    /// point at the same installer.
    /// </summary>
    private const string DownloadUrl = "https://transfer.example/RalteNor-Setup-1.0.0.exe";

    /// <summary>The copy button's own label, taken before the first "Kopiert!" replaces it.</summary>
    private string? _copyLinkLabel;

    public SharingPage()
    {
        InitializeComponent();
    }

    private void CopyLinkButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var dataPackage = new Windows.ApplicationModel.DataTransfer.DataPackage();
        dataPackage.SetText(DownloadUrl);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dataPackage);

        // Visual feedback on the button
        if (CopyLinkButton.Content is StackPanel p && p.Children.Count > 1 && p.Children[1] is TextBlock tb)
        {
            var original = _copyLinkLabel ??= tb.Text;
            tb.Text = "Kopiert!";
            // The text is restored on the dispatcher after the delay because the TextBlock may
            // only be touched from the UI thread.
            _ = DispatcherQueue.TryEnqueue(async () =>
            {
                await Task.Delay(1500);
                tb.Text = original;
            });
        }
    }

    private async void EmailLinkButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        try
        {
            // Subject and body are escaped separately so spaces, newlines and the ampersand-free
            // URL survive inside the mailto query.
            var subject = Uri.EscapeDataString("Last ned RalteNor");
            var body = Uri.EscapeDataString(
                "Hei,\n\nDu kan laste ned RalteNor for sikker filoverføring her:\n" +
                DownloadUrl +
                "\n\nInstaller programmet og koble til via paringskoden.\n\nMvh");
            var mailto = new Uri("mailto:?subject=" + subject + "&body=" + body);
            // If launching fails by throwing, the link is copied with a short prefix instead, so
            // the user can still paste it.
            await Windows.System.Launcher.LaunchUriAsync(mailto);
        }
        catch
        {
            // Fall back to clipboard copy
            var dataPackage = new Windows.ApplicationModel.DataTransfer.DataPackage();
            dataPackage.SetText("Last ned RalteNor: " + DownloadUrl);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dataPackage);
        }
    }
}
