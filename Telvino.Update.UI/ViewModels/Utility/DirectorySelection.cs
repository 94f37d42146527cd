/*
 * Shows a folder picker with an optional prompt and returns the chosen path, or an empty string
 * when the dialog is cancelled or the path is blank.
 */
using System.Windows.Forms;

namespace Telvino.Update.UI.ViewModels.Utility
{
    public class DirectorySelection
    {
        public static string SelectDirectory(string? description = null)
        {
            string result = "";

            using FolderBrowserDialog dialog = new();

            if (description is not null)
            {
                dialog.Description = description;
            }

            if (dialog.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
            {
                result = dialog.SelectedPath;
            }

            return result;
        }
    }
}
