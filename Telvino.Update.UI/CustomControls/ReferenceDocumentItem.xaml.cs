using Telvino.Update.SharedResources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Telvino.Update.UI.CustomControls
{
    /// <summary>
    /// Interaction logic for ReferenceDocumentItem.xaml
    /// </summary>
    public partial class ReferenceDocumentItem : UserControl
    {
        public static readonly DependencyProperty PlaceholderImageProperty = DependencyProperty.Register(
            nameof(PlaceholderImage), typeof(BitmapSource), typeof(ReferenceDocumentItem));

        public BitmapSource PlaceholderImage
        {
            get { return (BitmapSource)GetValue(PlaceholderImageProperty); }
            set { SetValue(PlaceholderImageProperty, value); }
        }

        public static readonly DependencyProperty ThumbnailImageProperty = DependencyProperty.Register(
            nameof(ThumbnailImage), typeof(string), typeof(ReferenceDocumentItem), new PropertyMetadata(OnImageChanged));

        public string ThumbnailImage
        {
            get { return (string)GetValue(ThumbnailImageProperty); }
            set { SetValue(ThumbnailImageProperty, value); }
        }

        // Property changed callback
        private static void OnImageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as ReferenceDocumentItem;
            // Replaces the bound placeholder with the thumbnail, so the Image switches as soon as
            // a path is set. The string must be an absolute URI, since the Uri constructor rejects
            // relative ones. A cleared path shows the placeholder again.
            var path = e.NewValue as string;
            item?.SetValue(ReferenceDocumentItem.PlaceholderImageProperty, string.IsNullOrEmpty(path)
                ? ResourcesManager.Icons.DocumentPlaceholderImage : new BitmapImage(new System.Uri(path)));
        }

        public static readonly DependencyProperty LabelTextProperty = DependencyProperty.Register(
            nameof(LabelText), typeof(string), typeof(ReferenceDocumentItem));

        public string LabelText
        {
            get { return (string)GetValue(LabelTextProperty); }
            set { SetValue(LabelTextProperty, value); }
        }

        public ReferenceDocumentItem()
        {
            // Shows the placeholder until a thumbnail path arrives.
            PlaceholderImage = ResourcesManager.Icons.DocumentPlaceholderImage;
            InitializeComponent();
            // Only LayoutRoot binds to the control itself. The control's own DataContext stays
            // inherited, so bindings set on ThumbnailImage or LabelText by the parent still work.
            LayoutRoot.DataContext = this;
        }
    }
}
