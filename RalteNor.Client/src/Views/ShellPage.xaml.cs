/*
 * Hosts the navigation view and its content frame. It shows HomePage first, then maps the tag of
 * each invoked item to a page type, using one shared slide-from-right transition; the settings
 * entry is routed separately.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;

namespace RalteNor.Client.Views;

public sealed partial class ShellPage : Page
{
    private static readonly SlideNavigationTransitionInfo _slideTransition = new()
    {
        Effect = SlideNavigationTransitionEffect.FromRight
    };

    public ShellPage()
    {
        InitializeComponent();
        // The first page is shown without the slide transition.
        ContentFrame.Navigate(typeof(HomePage));
    }

    private void NavView_ItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
    {
        // The settings entry is checked first, because it is identified by this flag rather than
        // by a tag.
        if (args.IsSettingsInvoked)
        {
            ContentFrame.Navigate(typeof(SettingsPage), null, _slideTransition);
            return;
        }

        if (args.InvokedItemContainer is NavigationViewItem item)
        {
            var tag = item.Tag?.ToString();
            // A missing or unknown tag matches no case, so the frame stays on its current page.
            switch (tag)
            {
                case "Home":
                    ContentFrame.Navigate(typeof(HomePage), null, _slideTransition);
                    break;
                case "Receipts":
                    ContentFrame.Navigate(typeof(ReceiptsPage), null, _slideTransition);
                    break;
                case "Sharing":
                    ContentFrame.Navigate(typeof(SharingPage), null, _slideTransition);
                    break;
                case "Privacy":
                    ContentFrame.Navigate(typeof(PrivacyPage), null, _slideTransition);
                    break;
                case "ProofExplained":
                    ContentFrame.Navigate(typeof(ProofExplainedPage), null, _slideTransition);
                    break;
                case "Info":
                    ContentFrame.Navigate(typeof(InfoPage), null, _slideTransition);
                    break;
            }
        }
    }
}
