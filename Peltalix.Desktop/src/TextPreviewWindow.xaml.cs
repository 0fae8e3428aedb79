/*
 * Shows one dialog that displays either plain text or a list of label and value rows, depending on
 * which constructor was used.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Peltalix.Desktop;

public partial class TextPreviewWindow : Window
{
    public TextPreviewWindow(string title, string content)
    {
        InitializeComponent();
        DialogTitleText.Text = title;
        // Null, empty or whitespace-only content is replaced by a fixed placeholder message.
        ContentText.Text = string.IsNullOrWhiteSpace(content) ? "لا يوجد نص." : content;
    }

    public TextPreviewWindow(string title, IEnumerable<TextPreviewRow>? rows)
    {
        InitializeComponent();
        DialogTitleText.Text = title;
        // Hides the text viewer and shows the table instead. A null rows argument binds an empty
        // list. ToList copies the rows, so later changes to the source sequence do not appear.
        TextContentViewer.Visibility = Visibility.Collapsed;
        TableContentViewer.Visibility = Visibility.Visible;
        DetailsItemsControl.ItemsSource = rows?.ToList() ?? [];
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

public sealed class TextPreviewRow
{
    public string Label { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}
