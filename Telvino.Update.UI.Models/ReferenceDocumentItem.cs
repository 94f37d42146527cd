using Telvino.Update.SharedResources;
using System;
using System.IO;
using System.Net;

namespace Telvino.Update.UI.Models
{
    /// <summary>
    /// A downloadable document attached to a library item. Its display name is the file name taken
    /// from the link.
    /// </summary>
    public class ReferenceDocumentItem
    {
        public string Name { get; set; }
        public string ThumbnailUrl { get; set; }
        public string FileUrl { get; set; }

        public ReferenceDocumentItem(string link, string? thumbnailUrl)
        {
            Name = Path.GetFileName(link);
            FileUrl = link;

            // A relative thumbnail path is prefixed with the storage base URL. Without a
            // thumbnail, ThumbnailUrl stays null.
            if (thumbnailUrl != null)
                ThumbnailUrl = Resource.GetVariable("AzureFamilyStorageBaseUrl") + thumbnailUrl;
        }

        /// <summary>
        /// Saves the file into folderPath under its own name, replacing nothing else. A failure is
        /// shown to the user in a message box.
        /// </summary>
        public void Download(string folderPath)
        {
            try
            {
                using WebClient webClient = new WebClient();
                webClient.Proxy = null;

                webClient.DownloadFile(FileUrl, folderPath + @"\\" + Path.GetFileName(FileUrl));
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(e.Message);
            }
        }
    }
}
