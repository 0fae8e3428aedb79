/*
 * Shows notifications in a grid, filled from a NotificationsService when the window's Loaded event
 * fires.
 */
using System.Windows;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class NotificationsWindow : Window
{
    private readonly NotificationsService _service = new();

    public NotificationsWindow()
    {
        InitializeComponent();
        Loaded += NotificationsWindow_Loaded;
    }

    /// <summary>
    /// The grid binds directly to whatever Load returns.
    /// </summary>
    private void NotificationsWindow_Loaded(object sender, RoutedEventArgs e)
        => NotificationsGrid.ItemsSource = _service.Load();
}
