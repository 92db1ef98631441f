/*
 * Builds the page's XAML-defined UI, then records that it loaded as one Normal-level UI log entry.
 */
using RalteNor.Core.Logging;
using Microsoft.UI.Xaml.Controls;

namespace RalteNor.Client.Views;

public sealed partial class ProofExplainedPage : Page
{
    public ProofExplainedPage()
    {
        InitializeComponent();
        Services.AppServices.Log(LogLevel.Normal, "UI", "PAGE_LOAD", "ProofExplainedPage loaded");
    }
}
