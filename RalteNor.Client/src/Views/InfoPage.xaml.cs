/*
 * Page code-behind that builds its XAML-defined UI, then logs one Normal-level page-load entry.
 */
using RalteNor.Core.Logging;
using Microsoft.UI.Xaml.Controls;

namespace RalteNor.Client.Views;

public sealed partial class InfoPage : Page
{
    public InfoPage()
    {
        InitializeComponent();
        Services.AppServices.Log(LogLevel.Normal, "UI", "PAGE_LOAD", "InfoPage loaded");
    }
}
