using System;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Telvino.Update.SharedResources
{
	/// <summary>
	/// Every property builds a new BitmapSource on each read, so cache the result if one image is
	/// used in several places.
	/// </summary>
	public struct Icons
	{
		public BitmapSource TelvinoLogo => GetImage(Resource.GetImage("TelvinoLogo").GetHbitmap());

		public BitmapSource ActivateImage => GetImage(Resource.GetImage("ActivateImage").GetHbitmap());

		/// <summary>
		/// The resource key differs from the property name here and at several other images, so
		/// renaming a property does not rename its key.
		/// </summary>
		public BitmapSource ContactImage => GetImage(Resource.GetImage("ContactSupportImage").GetHbitmap());

		public BitmapSource LibraryManagerImage => GetImage(Resource.GetImage("LibraryManagerImage").GetHbitmap());

		public BitmapSource PanelImage => GetImage(Resource.GetImage("PanelImage").GetHbitmap());

		public BitmapSource SynchronizeImage => GetImage(Resource.GetImage("SynchronizeImage").GetHbitmap());

		public BitmapSource GetAQuoteImage => GetImage(Resource.GetImage("GetAQuoteImage").GetHbitmap());

		public BitmapSource DoneImage => GetImage(Resource.GetImage("DoneImage").GetHbitmap());

		public BitmapSource UnsuccessfulImage => GetImage(Resource.GetImage("UnsuccessfulImage").GetHbitmap());

		public BitmapSource SearchImage => GetImage(Resource.GetImage("SearchImage").GetHbitmap());

		public BitmapSource TemplatesImage => GetImage(Resource.GetImage("TemplatesImage").GetHbitmap());

		public BitmapSource DocumentPlaceholderImage => GetImage(Resource.GetImage("Document_Placeholder").GetHbitmap());

		public BitmapSource LoadingSpinner => GetImage(Resource.GetImage("Loading_Spinner").GetHbitmap());

		public BitmapSource HangerPlaceholder => GetImage(Resource.GetImage("hanger_placeholder").GetHbitmap());

		public BitmapSource HangerIcon => GetImage(Resource.GetImage("HangerIcon").GetHbitmap());

		public BitmapSource TrashcanIcon => GetImage(Resource.GetImage("trash_can_solid").GetHbitmap());

		public BitmapSource DownloadIcon => GetImage(Resource.GetImage("solid_arrow_down").GetHbitmap());

		public BitmapSource DuplicateIcon => GetImage(Resource.GetImage("duplicate").GetHbitmap());

		public BitmapSource Settings => GetImage(Resource.GetImage("Settings").GetHbitmap());

		public BitmapSource DeleteImage => GetImage(Resource.GetImage("DeleteImage").GetHbitmap());

		public BitmapSource DeleteImageGreen => GetImage(Resource.GetImage("DeleteImageGreenSmall").GetHbitmap());

		public BitmapSource AddImage => GetImage(Resource.GetImage("AddImage").GetHbitmap());

		public BitmapSource CouplingsImage => GetImage(Resource.GetImage("CouplingsImage").GetHbitmap());

		/// <summary>
		/// Turns a GDI bitmap handle into a WPF BitmapSource. A zero palette, an empty rect (the
		/// whole bitmap) and default size options keep the source's own size.
		/// </summary>
		private BitmapSource GetImage(IntPtr intPtr)
		{
			return Imaging.CreateBitmapSourceFromHBitmap(intPtr, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
		}
	}
}
