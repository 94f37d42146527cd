/*
 * Loads named bitmaps through Resource.GetImage and converts each one into a WPF BitmapSource
 * through a GDI handle, once per property read. The struct holds no state, so a default instance,
 * like the one ResourcesManager hands out, is fully usable.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Telvino.Update.SharedResources
{
	public struct Icons
	{
		/// <summary>
		/// Nothing is cached: every read fetches the bitmap again and builds a new BitmapSource, so
		/// a caller that shows an image often should keep the result.
		/// </summary>
		public BitmapSource TelvinoLogo => GetImage(Resource.GetImage("TelvinoLogo"));

		public BitmapSource ActivateImage => GetImage(Resource.GetImage("ActivateImage"));

		/// <summary>
		/// Resource keys do not always match property names, as here and for the trash, download,
		/// spinner and placeholder icons, so renaming a property leaves its key unchanged.
		/// </summary>
		public BitmapSource ContactImage => GetImage(Resource.GetImage("ContactSupportImage"));

		public BitmapSource LibraryManagerImage => GetImage(Resource.GetImage("LibraryManagerImage"));

		public BitmapSource PanelImage => GetImage(Resource.GetImage("PanelImage"));

		public BitmapSource SynchronizeImage => GetImage(Resource.GetImage("SynchronizeImage"));

		public BitmapSource GetAQuoteImage => GetImage(Resource.GetImage("GetAQuoteImage"));

		public BitmapSource DoneImage => GetImage(Resource.GetImage("DoneImage"));

		public BitmapSource UnsuccessfulImage => GetImage(Resource.GetImage("UnsuccessfulImage"));

		public BitmapSource SearchImage => GetImage(Resource.GetImage("SearchImage"));

		public BitmapSource TemplatesImage => GetImage(Resource.GetImage("TemplatesImage"));

		public BitmapSource DocumentPlaceholderImage => GetImage(Resource.GetImage("Document_Placeholder"));

		public BitmapSource LoadingSpinner => GetImage(Resource.GetImage("Loading_Spinner"));

		public BitmapSource HangerPlaceholder => GetImage(Resource.GetImage("hanger_placeholder"));

		public BitmapSource HangerIcon => GetImage(Resource.GetImage("HangerIcon"));

		public BitmapSource TrashcanIcon => GetImage(Resource.GetImage("trash_can_solid"));

		public BitmapSource DownloadIcon => GetImage(Resource.GetImage("solid_arrow_down"));

		public BitmapSource DuplicateIcon => GetImage(Resource.GetImage("duplicate"));

		public BitmapSource Settings => GetImage(Resource.GetImage("Settings"));

		public BitmapSource DeleteImage => GetImage(Resource.GetImage("DeleteImage"));

		public BitmapSource DeleteImageGreen => GetImage(Resource.GetImage("DeleteImageGreenSmall"));

		public BitmapSource AddImage => GetImage(Resource.GetImage("AddImage"));

		public BitmapSource CouplingsImage => GetImage(Resource.GetImage("CouplingsImage"));

		/// <summary>
		/// GetHbitmap allocates a GDI object that garbage collection does not free, so GetImage
		/// releases it through this native call.
		/// </summary>
		[DllImport("gdi32.dll")]
		private static extern bool DeleteObject(IntPtr hObject);

		/// <summary>
		/// Turns a GDI bitmap into a WPF BitmapSource through a GDI bitmap handle, then frees the
		/// handle and the bitmap. A zero palette, an empty rect (the whole bitmap) and default size
		/// options keep the source's own size.
		/// </summary>
		private BitmapSource GetImage(System.Drawing.Bitmap bitmap)
		{
			// The bitmap passed in is disposed here, so each call must receive its own bitmap
			// instance, which every property does by calling Resource.GetImage afresh.
			using (bitmap)
			{
				IntPtr intPtr = bitmap.GetHbitmap();
				try
				{
					return Imaging.CreateBitmapSourceFromHBitmap(intPtr, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
				}
				finally
				{
					// Runs whether the conversion succeeds or throws, so no GDI handle is left
					// behind on failure.
					DeleteObject(intPtr);
				}
			}
		}
	}
}
