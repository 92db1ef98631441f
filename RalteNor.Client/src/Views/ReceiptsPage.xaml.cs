/*
 * Shows the receipt vault as a searchable list with counts, a detail panel for the selected
 * receipt, and actions that copy, export or QR-render that receipt. The constructor opens the
 * vault and loads the list; picking a list item calls ShowDetail, which records the transfer id
 * that every copy, export and QR handler then reads back from the vault. Each handler returns
 * early when the vault could not be opened or nothing has been selected.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalteNor.Core.ReceiptVault;
using RalteNor.Client.Services;
using System.Linq;
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace RalteNor.Client.Views;

public sealed partial class ReceiptsPage : Page
{
    /// <summary>
    /// Stays null if the ReceiptVaultStore constructor throws; if only RunRetention throws, it is
    /// already assigned and usable.
    /// </summary>
    private ReceiptVaultStore? _vault;
    /// <summary>
    /// Set only by ShowDetail after a receipt loads, so it always names a receipt that was found at
    /// selection time.
    /// </summary>
    private string? _selectedTransferId;

    public ReceiptsPage()
    {
        // Must run first because LoadReceipts writes to the named XAML controls it creates.
        InitializeComponent();
        InitializeVault();
        LoadReceipts();
    }

    private void InitializeVault()
    {
        try
        {
            var settings = AppServices.VaultSettings;
            _vault = new ReceiptVaultStore(
                ReceiptVaultStore.GetDefaultPath(),
                settings,
                AppServices.LogSink);
            // Runs once per page construction, before the first list load, so the first list is
            // read after retention has run.
            _vault.RunRetention();
        }
        catch (Exception ex)
        {
            // The error is logged and the page still builds; LoadReceipts then returns at once and
            // the list stays in its XAML default state.
            AppServices.Log(RalteNor.Core.Logging.LogLevel.Light, "UI", "VAULT_INIT_FAIL",
                ex.Message, "UI_ERR_002");
        }
    }

    private void LoadReceipts(string? filter = null)
    {
        if (_vault == null) return;
        // The counts below describe this filtered result, not the whole vault.
        var entries = _vault.List(filter: filter);
        ReceiptList.ItemsSource = entries;

        // Update stats
        var total = entries.Count;
        var sent = entries.Count(e => e.Role == TransferRole.Sender);
        var received = entries.Count(e => e.Role == TransferRole.Receiver);
        var verified = entries.Count(e => e.ReceiptVerified);

        TotalCountText.Text = $"{total} kvitteringer";
        RoleCountText.Text = $"{sent} sendt · {received} mottatt";
        VerifiedCountText.Text = $"{verified} verifiserte";

        // With zero matches, for example after a search with no hits, the empty-state element
        // replaces the list.
        EmptyState.Visibility = total == 0 ? Visibility.Visible : Visibility.Collapsed;
        ReceiptList.Visibility = total > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Whitespace-only input trims to empty and is passed as null, so the full unfiltered list
        // is shown.
        var text = SearchBox.Text?.Trim();
        LoadReceipts(string.IsNullOrEmpty(text) ? null : text);
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e) => LoadReceipts();

    /// <summary>
    /// A cleared selection (SelectedItem null) leaves the detail panel and the stored transfer id
    /// on the previous receipt.
    /// </summary>
    private void ReceiptList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ReceiptList.SelectedItem is ReceiptIndexEntry entry)
        {
            ShowDetail(entry.TransferId);
        }
    }

    private void ShowDetail(string transferId)
    {
        if (_vault == null) return;
        var receipt = _vault.GetReceipt(transferId);
        // If the receipt is missing, the old selection and panel contents stay in place.
        if (receipt == null) return;

        _selectedTransferId = transferId;
        DetailPanel.Visibility = Visibility.Visible;

        var isSend = receipt.Role == TransferRole.Sender;

        // Role badge
        DetailRoleText.Text = isSend ? "Sendt" : "Mottatt";
        // Blue badge for sent transfers, green for received ones; any role other than Sender is
        // treated as received.
        DetailRoleBadge.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(isSend
            ? Windows.UI.Color.FromArgb(0xFF, 0x1E, 0x90, 0xFF)
            : Windows.UI.Color.FromArgb(0xFF, 0x00, 0xAA, 0x00));

        // Data
        DetailFullHash.Text = receipt.FullHash;
        DetailManifestHash.Text = receipt.ManifestHash;
        DetailChunksBytes.Text = $"{receipt.TotalChunks} chunks, {FormatBytes(receipt.TotalBytes)}";
        DetailSigStatus.Text = receipt.ReceiptVerified ? "JA ✓" : "NEI ✗";
        DetailSigStatus.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
            receipt.ReceiptVerified ? Microsoft.UI.Colors.Green : Microsoft.UI.Colors.Red);
        DetailCompleted.Text = receipt.CompletedAtUtc;
        DetailSenderKey.Text = receipt.SenderPubKey;
        DetailReceiverKey.Text = receipt.ReceiverPubKey;

        // Certificate status
        if (receipt.ReceiptVerified)
        {
            CertStatusIcon.Glyph = "\uE73E";
            CertStatusText.Text = "Verifisert";
            CertStatusText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Green);
            CertStatusIcon.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Green);
            CertStatusBg.Color = Windows.UI.Color.FromArgb(0x14, 0x00, 0xCC, 0x00);
        }
        else
        {
            CertStatusIcon.Glyph = "\uE783";
            CertStatusText.Text = "Ikke verifisert";
            CertStatusText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Red);
            CertStatusIcon.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Red);
            CertStatusBg.Color = Windows.UI.Color.FromArgb(0x14, 0xFF, 0x44, 0x44);
        }

        // Proof time
        DetailProofTime.Text = receipt.ProofTimeStatus switch
        {
            "Ok" => "OK ✓ — Ekstern tid bekreftet",
            "Deferred" => "I kø — Venter på tidsbekreftelse",
            "Unavailable" => "Ikke tilgjengelig",
            "SignatureInvalid" => "Ugyldig signatur ✗",
            _ => receipt.ProofTimeStatus
        };
    }

    private void CopyJsonButton_Click(object sender, RoutedEventArgs e)
    {
        if (_vault == null || _selectedTransferId == null) return;
        // A null export leaves the clipboard and button label unchanged.
        var json = _vault.ExportJson(_selectedTransferId);
        if (json == null) return;

        var package = new DataPackage();
        package.SetText(json);
        Clipboard.SetContent(package);
        CopyJsonButton.Content = "Kopiert!";
        // TryEnqueue runs the lambda on the UI thread, and the await resumes there, so the label
        // is reset safely after 1500 ms.
        DispatcherQueue.TryEnqueue(async () =>
        {
            await Task.Delay(1500);
            CopyJsonButton.Content = "Kopier bevis (JSON)";
        });
    }

    private void CopySummaryButton_Click(object sender, RoutedEventArgs e)
    {
        if (_vault == null || _selectedTransferId == null) return;
        var receipt = _vault.GetReceipt(_selectedTransferId);
        if (receipt == null) return;

        // The detailed form of the same summary that ShowQrButton_Click encodes into the QR code.
        var summary = Core.Trust.QrProofSummary.FromReceipt(receipt);
        var text = summary.ToCopySummary(detailed: true);

        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
        CopySummaryButton.Content = "Kopiert!";
        DispatcherQueue.TryEnqueue(async () =>
        {
            await Task.Delay(1500);
            CopySummaryButton.Content = "Kopier bevissammendrag";
        });
    }

    private async void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_vault == null || _selectedTransferId == null) return;
        // The text document is built before the dialog opens, so a receipt with no proof document
        // never shows a picker.
        var content = _vault.ExportProofDocument(_selectedTransferId);
        if (content == null) return;

        var picker = new FileSavePicker();
        picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
        picker.FileTypeChoices.Add("Tekstfil", new System.Collections.Generic.List<string> { ".txt" });
        picker.FileTypeChoices.Add("JSON", new System.Collections.Generic.List<string> { ".json" });
        // Uses at most the first 8 characters of the id: "abcdef123456" gives "bevis-abcdef12",
        // and "abc" gives "bevis-abc".
        picker.SuggestedFileName = "bevis-" + _selectedTransferId[..Math.Min(8, _selectedTransferId.Length)];

        // File pickers in desktop WinUI apps need an owner window handle; without a main window
        // this step is skipped.
        var window = (Microsoft.UI.Xaml.Application.Current as App)?.MainWindow;
        if (window != null)
        {
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
        }

        var file = await picker.PickSaveFileAsync();
        if (file != null)
        {
            // Choosing .json, in any letter case, writes the JSON export instead, falling back to
            // "{}" if it is null; every other extension gets the text document.
            var exportContent = Path.GetExtension(file.Path).ToLowerInvariant() == ".json"
                ? _vault.ExportJson(_selectedTransferId) ?? "{}"
                : content;
            await FileIO.WriteTextAsync(file, exportContent);
            ExportButton.Content = "Eksportert!";
            DispatcherQueue.TryEnqueue(async () =>
            {
                await Task.Delay(1500);
                ExportButton.Content = "Eksporter bevis";
            });
        }
    }

    private void ShowQrButton_Click(object sender, RoutedEventArgs e)
    {
        if (_vault == null || _selectedTransferId == null) return;
        var receipt = _vault.GetReceipt(_selectedTransferId);
        if (receipt == null) return;

        // Acts as a toggle: a visible panel is hidden without encoding anything, though the
        // receipt must still be found first.
        if (QrCodePanel.Visibility == Visibility.Visible)
        {
            QrCodePanel.Visibility = Visibility.Collapsed;
            ShowQrButton.Content = "Vis QR-kode";
            return;
        }

        var qrJson = Core.Trust.QrProofSummary.FromReceipt(receipt).ToJson();
        var matrix = Core.Trust.QrEncoder.Encode(qrJson);
        // If the full JSON summary cannot be encoded, only the full hash is tried.
        if (matrix == null)
        {
            matrix = Core.Trust.QrEncoder.Encode(receipt.FullHash);
        }
        // When both encodings fail, the panel and button are left unchanged.
        if (matrix == null) return;

        RenderQrCode(matrix);
        QrCodePanel.Visibility = Visibility.Visible;
        ShowQrButton.Content = "Skjul QR-kode";
    }

    /// <summary>
    /// Draws only the true (dark) cells as black squares on a 200-unit canvas; the matrix is
    /// indexed [row, column] and is assumed square, since only dimension 0 is read.
    /// </summary>
    private void RenderQrCode(bool[,] matrix)
    {
        QrCanvas.Children.Clear();
        var size = matrix.GetLength(0);
        // For a 25-cell matrix this is 8.0; for 29 it is about 6.9.
        var cellSize = 200.0 / size;

        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                if (matrix[y, x])
                {
                    // Rounding the size up (6.9 becomes 7) makes neighbouring squares overlap
                    // slightly, so no gaps show between cells at fractional positions.
                    var rect = new Microsoft.UI.Xaml.Shapes.Rectangle
                    {
                        Width = Math.Ceiling(cellSize),
                        Height = Math.Ceiling(cellSize),
                        Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Black)
                    };
                    Microsoft.UI.Xaml.Controls.Canvas.SetLeft(rect, x * cellSize);
                    Microsoft.UI.Xaml.Controls.Canvas.SetTop(rect, y * cellSize);
                    QrCanvas.Children.Add(rect);
                }
    }

    /// <summary>
    /// Uses 1024-based units: 512 gives "512 B", 1536 gives "1.5 KB" and 3221225472 gives "3.00
    /// GB". Negative values fall into the first branch, and the decimal separator follows the
    /// current culture.
    /// </summary>
    private static string FormatBytes(long bytes) =>
        bytes switch
        {
            < 1024 => $"{bytes} B",
            < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
            < 1024 * 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
            _ => $"{bytes / (1024.0 * 1024 * 1024):F2} GB"
        };
}
