// Stand-in for WindowsAPICodePack's CommonOpenFileDialog (not served by the package registry): only
// the members the add-in calls. The folder picker is the WinForms folder dialog.
using System.Collections.Generic;
using System.Windows.Forms;

namespace WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog : System.IDisposable
    {
        public bool IsFolderPicker { get; set; }

        /// <summary>
        /// The chosen folder; empty until the dialog was confirmed.
        /// </summary>
        public IEnumerable<string> FileNames { get; private set; } = new List<string>();

        public CommonFileDialogResult ShowDialog()
        {
            using FolderBrowserDialog folderDialog = new FolderBrowserDialog();
            if (folderDialog.ShowDialog() != DialogResult.OK)
                return CommonFileDialogResult.Cancel;

            FileNames = new List<string> { folderDialog.SelectedPath };
            return CommonFileDialogResult.Ok;
        }

        /// <summary>
        /// The real dialog frees its native dialog here; the stand-in's folder dialog is already
        /// disposed when ShowDialog returns.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
