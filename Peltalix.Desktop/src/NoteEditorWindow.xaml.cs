/*
 * Edits a notes string in a dialog; Save sets DialogResult true, so a caller using ShowDialog gets
 * true and reads Notes.
 */
using System.Windows;

namespace Peltalix.Desktop;

public partial class NoteEditorWindow : Window
{
    public string Notes { get; private set; } = string.Empty;

    public NoteEditorWindow(string notes)
    {
        InitializeComponent();
        Notes = notes;
        NotesTextBox.Text = notes;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Surrounding whitespace is never saved, and Cancel leaves Notes at the value passed to
        // the constructor.
        Notes = NotesTextBox.Text.Trim();
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();
}
