// Stand-in for Ookii.Dialogs, which NuGet doesn't serve here: only the members WindowsFileBrowser calls. Like Ookii's
// own dialog where Vista dialogs are missing, it hands on to System.Windows.Forms.OpenFileDialog (Mono's, under X).
using System.Windows.Forms;

namespace Ookii.Dialogs
{
    public class VistaOpenFileDialog
    {
        readonly OpenFileDialog dialog = new OpenFileDialog();

        public string Title { get => dialog.Title; set => dialog.Title = value; }
        public string InitialDirectory { get => dialog.InitialDirectory; set => dialog.InitialDirectory = value; }
        public string Filter { get => dialog.Filter; set => dialog.Filter = value; }
        public string[] FileNames => dialog.FileNames;

        public DialogResult ShowDialog() => dialog.ShowDialog();
    }
}
