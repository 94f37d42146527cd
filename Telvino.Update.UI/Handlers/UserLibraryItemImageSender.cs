using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Telvino.Update.MessageAndLoggingServices.Logging;
using Telvino.Update.SharedResources;

namespace Telvino.Update.UI.Handlers
{
    /// <summary>
    /// Uploads a user family's preview image through the SendUserThumbnail function, which stores
    /// it and answers the link it can be fetched from.
    /// </summary>
    public class UserLibraryItemImageSender
    {
        /// <summary>
        /// A null path, a failed upload or a non-success answer gives no link (null).
        /// </summary>
        public async Task<string> SendFileAndGetLink(string filePath)
        {
            if (filePath == null)
                return null;

            try
            {
                string url = $"{UIResources.AzureAPIBaseURL}/SendUserThumbnail" +
                             $"?name={Uri.EscapeDataString(Path.GetFileName(filePath))}" +
                             $"&code={UIResources.SendUserThumbnailFunctionKey}";

                using (HttpClient client = new HttpClient())
                using (ByteArrayContent content = new ByteArrayContent(File.ReadAllBytes(filePath)))
                {
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    if (!response.IsSuccessStatusCode)
                        return null;

                    return await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return null;
            }
        }
    }
}
