// Stand-in for WindowsAPICodePack's CommonOpenFileDialog (not served by the package registry): only
// the members the add-in calls. A folder picker is the WinForms folder dialog; otherwise the WinForms
// file dialog.
using System.Collections.Generic;
using System.Windows.Forms;

namespace WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog
    {
        public bool IsFolderPicker { get; set; }

        /// <summary>
        /// The chosen folder, or the chosen files; empty until a dialog was confirmed.
        /// </summary>
        public IEnumerable<string> FileNames { get; private set; } = new List<string>();

        public CommonFileDialogResult ShowDialog()
        {
            if (IsFolderPicker)
            {
                using FolderBrowserDialog folderDialog = new FolderBrowserDialog();
                if (folderDialog.ShowDialog() != DialogResult.OK)
                    return CommonFileDialogResult.Cancel;

                FileNames = new List<string> { folderDialog.SelectedPath };
                return CommonFileDialogResult.Ok;
            }

            using OpenFileDialog fileDialog = new OpenFileDialog { Multiselect = true };
            if (fileDialog.ShowDialog() != DialogResult.OK)
                return CommonFileDialogResult.Cancel;

            FileNames = fileDialog.FileNames;
            return CommonFileDialogResult.Ok;
        }
    }
}
