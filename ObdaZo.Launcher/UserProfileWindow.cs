using System.Windows;
using Microsoft.Web.WebView2.Wpf;

namespace ObdaZo.Launcher;

/// <summary>
/// Shows a user's profile page from the site in a WebView2.
/// </summary>
public sealed class UserProfileWindow : Window
{
    public UserProfileWindow(string url)
    {
        Title = "Профиль игрока";
        Width = 900;
        Height = 700;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = new WebView2 { Source = new Uri(url, UriKind.Absolute) };
    }
}
