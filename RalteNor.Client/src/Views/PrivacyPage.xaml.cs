/*
 * XAML page with one button that navigates its hosting frame to the settings page.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RalteNor.Client.Views;

public sealed partial class PrivacyPage : Page
{
    public PrivacyPage()
    {
        InitializeComponent();
    }

    private void GoToSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // If the page has no hosting Frame, the click does nothing.
        Frame?.Navigate(typeof(SettingsPage));
    }
}
