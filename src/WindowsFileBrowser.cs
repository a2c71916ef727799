using System.Windows.Forms;
using Ookii.Dialogs;

public static class WindowsFileBrowser
{
    // Returns the chosen paths, or an empty array on cancel
    public static string[] OpenFilePanel(string title, string directory, string extension)
    {
        var dialog = new VistaOpenFileDialog();
        dialog.Title = title;
        dialog.InitialDirectory = directory;
        dialog.Filter = $"{extension} files (*.{extension})|*.{extension}";

        return dialog.ShowDialog() == DialogResult.OK ? dialog.FileNames : new string[0];
    }
}
