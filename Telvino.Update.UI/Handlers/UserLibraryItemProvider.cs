/*
 * Builds user library items from an .rfa file path or from a family in the open project. It picks
 * a name that is unique among the local user library items and puts an .rfa copy in the family
 * storage folder. It then renders a 128x128 PNG preview beside that copy and uploads the preview
 * for a link. Work that touches Revit documents goes through RvtTask.Run. The returned item has a
 * null Id and is marked as user-defined and not a favorite.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Telvino.Update.Activation;
using Telvino.Update.Plugin.Events;
using Telvino.Update.SharedResources;
using Telvino.Update.UI.Data;
using Telvino.Update.UI.Models;
using Autodesk.Revit.DB;

namespace Telvino.Update.UI.Handlers
{
    public class UserLibraryItemProvider
    {


        /// <summary>
        /// Stored as the SystemType of every item this provider creates.
        /// </summary>
        private readonly string _libraryName;
        /// <summary>
        /// Uploads each preview PNG; the returned link becomes PreviewImageLink.
        /// </summary>
        private readonly UserLibraryItemImageSender _imageSender;

        public UserLibraryItemProvider(string libraryName)
        {
            _libraryName = libraryName;
            _imageSender = new UserLibraryItemImageSender();
        }

        public async Task<UserLibraryItem> CreateUserLibraryItem(string sourceFilePath)
        {
            string familyName = Path.GetFileNameWithoutExtension(sourceFilePath);

            string name = MakeNameUnique(familyName);

            // CreateDirectory returns the existing folder when it is already present, so repeated
            // calls don't fail.
            DirectoryInfo familyDirectory = Directory.CreateDirectory(ResourcesManager.FamilyStorageFolderPath(Authorization.UserLibraryAfixUsedAsRegion));
            string familyFileDestinationPath = Path.Combine(familyDirectory.FullName, name + ".rfa");
            // Overwrite is on, so an earlier file with the same unique name is replaced.
            File.Copy(sourceFilePath, familyFileDestinationPath, true);

            // Loads the copied file into the active project to render its preview. The result is
            // null if no image could be made.
            var previewImagePath = await ExtractDataFromFamily(familyFileDestinationPath, name);

            return new UserLibraryItem()
            {
                Id = null,
                Name = name,
                FamilyType = Models.FamilyType.UserDefined,
                SystemType = _libraryName,
                RfaFilePath = familyFileDestinationPath,
                PreviewImagePath = previewImagePath,
                PreviewImageLink = await _imageSender.SendFileAndGetLink(previewImagePath),
                IsFavorite = false
            };
        }

        /// <summary>
        /// Unlike the path overload, this one writes the .rfa by opening the family from the
        /// project instead of copying a file.
        /// </summary>
        public async Task<UserLibraryItem> CreateUserLibraryItem(Family family)
        {
            string name = MakeNameUnique(family.Name);

            DirectoryInfo familyDirectory = Directory.CreateDirectory(ResourcesManager.FamilyStorageFolderPath(Authorization.UserLibraryAfixUsedAsRegion));
            string familyFileDestinationPath = Path.Combine(familyDirectory.FullName, name + ".rfa");
            // The file must exist before preview extraction, because the PNG path is derived from
            // this .rfa path.
            await SaveFamilyToFile(family, familyFileDestinationPath);

            var previewImagePath = await ExtractDataFromFamily(family, familyFileDestinationPath, name);

            return new UserLibraryItem()
            {
                Id = null,
                Name = name,
                FamilyType = Models.FamilyType.UserDefined,
                SystemType = _libraryName,
                RfaFilePath = familyFileDestinationPath,
                PreviewImagePath = previewImagePath,
                PreviewImageLink = await _imageSender.SendFileAndGetLink(previewImagePath),
                IsFavorite = false
            };
        }

        /// <summary>
        /// Appends a counter to the original base name, never to an earlier candidate: if "Door"
        /// and "Door (1)" exist, the result is "Door (2)". Names are compared with case-sensitive
        /// string equality, and only against DataSource.LocalUserLibraryItems.
        /// </summary>
        private string MakeNameUnique(string familyName)
        {
            string name = familyName;
            string baseName = name;

            int index = 1;
            while (DataSource.LocalUserLibraryItems.Any(item => item.Name == name))
            {
                name = $"{baseName} ({index})";
                ++index;
            }

            return name;
        }

        private async Task SaveFamilyToFile(Family family, string filepath)
        {
            await AddinDataProperties.GetAddinDataProperties()
                            .RvtTask.Run(uiapp =>
                            {
                                Document projectDocument = uiapp.ActiveUIDocument.Document;

                                // MaximumBackups = 1 caps Revit's numbered backup copies of the
                                // saved .rfa at one. The family document is closed once saved.
                                Document familyDocument = projectDocument.EditFamily(family);
                                familyDocument.SaveAs(filepath, new SaveAsOptions()
                                {
                                    OverwriteExistingFile = true,
                                    MaximumBackups = 1
                                });
                                familyDocument.Close(false);
                            });
        }

        /// <summary>
        /// Returns null without touching anything when the active document is itself a family
        /// document. Otherwise it makes the preview inside a transaction that it commits.
        /// </summary>
        private async Task<string> ExtractDataFromFamily(Family family, string familyFilePath, string name)
        {
            string imagePath = null;
            await AddinDataProperties.GetAddinDataProperties()
                .RvtTask.Run(uiapp =>
                {
                    Document doc = uiapp.ActiveUIDocument.Document;
                    if (doc.IsFamilyDocument)
                    {
                        return;
                    }

                    using (Transaction transaction = new Transaction(doc, "PreviewImageGenerator"))
                    {
                        transaction.Start();

                        imagePath = GeneratePreviewImage(familyFilePath, name, doc, family);

                        transaction.Commit();
                    }
                });

            return imagePath;
        }

        /// <summary>
        /// Returns null when the active document is a family document. Otherwise it loads the
        /// family inside a transaction so the file's family exists in the project before the
        /// preview is taken.
        /// </summary>
        private async Task<string> ExtractDataFromFamily(string familyFilePath, string name)
        {
            string imagePath = null;
            await AddinDataProperties.GetAddinDataProperties()
                .RvtTask.Run(uiapp =>
                {
                    Document doc = uiapp.ActiveUIDocument.Document;
                    if (doc.IsFamilyDocument)
                    {
                        return;
                    }

                    using (Transaction transaction = new Transaction(doc, "PreviewImageGenerator"))
                    {
                        transaction.Start();

                        Family family;
                        // If the load reports false, the family is looked up by name instead. This
                        // works because the copy was saved as name + ".rfa". When neither finds
                        // it, family stays null and no image is made.
                        if (!doc.LoadFamilyWithUIUnfreeze(familyFilePath, new OverwriteFamilyLoadOptions(), out family))
                        {
                            family = new FilteredElementCollector(doc).OfClass(typeof(Family)).FirstOrDefault(f => f.Name == name) as Family;
                        }

                        imagePath = GeneratePreviewImage(familyFilePath, name, doc, family);

                        transaction.Commit();
                    }
                });

            return imagePath;
        }

        /// <summary>
        /// Uses the family's first symbol as the preview source and writes name + ".png" in the
        /// .rfa's folder. It returns null for a null family, a family with no symbols, or a failed
        /// save.
        /// </summary>
        private string GeneratePreviewImage(string familyFilePath, string name, Document doc, Family family)
        {
            string imagePath = null;
            if (family != null)
            {
                var familySymbolId = family.GetFamilySymbolIds()?.FirstOrDefault();
                if (familySymbolId != null)
                {
                    var existingFamily = doc.GetElement(familySymbolId) as ElementType;

                    string familyImagePath = Path.Combine(Path.GetDirectoryName(familyFilePath), name + ".png");
                    if (SavePreviewImage(familyImagePath, existingFamily))
                    {
                        imagePath = familyImagePath;
                    }
                }
            }

            return imagePath;
        }

        private bool SavePreviewImage(string filePath, ElementType elementType)
        {
            // Asks Revit for a 128x128 preview bitmap; a null bitmap makes the method return
            // false.
            using var bitmap = elementType.GetPreviewImage(new Size(128, 128));

            if (bitmap != null)
            {
                var pngEncoder = new PngBitmapEncoder();
                pngEncoder.Frames.Add(BitmapFrame.Create(ConvertBitmapToBitmapSource(bitmap)));

                try
                {
                    // FileMode.Create truncates any existing PNG at the path. Any write or encode
                    // error is caught and reported as false.
                    using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite))
                    {
                        pngEncoder.Save(fs);
                        fs.Close();
                    }
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        private BitmapSource ConvertBitmapToBitmapSource(Bitmap bmp)
        {
            // Converts the GDI bitmap through an HBITMAP so WPF's PNG encoder can take it; the
            // HBITMAP is deleted afterwards.
            IntPtr hBitmap = bmp.GetHbitmap();
            try
            {
                return Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap, 
                    IntPtr.Zero, 
                    System.Windows.Int32Rect.Empty, 
                    BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                // Runs even if the conversion throws, because GetHbitmap allocates a GDI handle
                // that garbage collection does not free.
                DeleteObject(hBitmap);
            }
        }

        /// <summary>
        /// Native GDI call, used only to release the HBITMAP made in ConvertBitmapToBitmapSource.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);
    }
}
