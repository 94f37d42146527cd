/*
 * Holds fixed data for a quote result panel. The constructor chooses the status image and message
 * from isSuccessful and stores the contact object, which read-only properties then expose. There
 * is no change notification because nothing changes after construction.
 */
using System.Windows.Media.Imaging;

namespace Telvino.Update.UI.ViewModels
{
    public class GetAQuoteMessageViewModel
    {
        private readonly BitmapSource _panelImage;
        private readonly BitmapSource _statusImage;
        private readonly string _message;
        private readonly object _contact;
        public GetAQuoteMessageViewModel(bool isSuccessful, object contact)
        {
            _panelImage = Telvino.Update.SharedResources.ResourcesManager.Icons.PanelImage;
            _statusImage = isSuccessful ? Telvino.Update.SharedResources.ResourcesManager.Icons.DoneImage : Telvino.Update.SharedResources.ResourcesManager.Icons.UnsuccessfulImage;
            // The \r\n splits the success text over two lines.
            _message = isSuccessful ? "This quote has been successfully sent.\r\nWe will reach out to you shortly." : "Something went wrong :(";
            _contact = contact;
        }
        public string Message => _message;
        public BitmapSource PanelImage => _panelImage;
        public BitmapSource StatusImage => _statusImage;
        public object Contact => _contact;
    }
}
