/*
 * Zips every .xlsx and .pdf file at the top level of a folder into "<title>.zip" in that same
 * folder, and returns the archive's bytes as base64 text.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;

namespace Telvino.Update.UI.ViewModels.Utility
{
    public class BOMZipArchive
    {
        public static string CreateArchiveBase64(string directoryPath, string title)
        {
            string archivePath = Path.Combine(directoryPath, title + ".zip");

            // The extension filter keeps the new .zip out of its own entries, and subfolders are
            // not searched.
            IEnumerable<string> files = Directory.EnumerateFiles(directoryPath, "*.*").Where(s => s.EndsWith(".xlsx") || s.EndsWith(".pdf"));

            using (var archive = ZipFile.Open(archivePath, ZipArchiveMode.Create))
            {
                foreach (string file in files)
                {
                    // Entries get bare file names, so the archive has no folder structure.
                    archive.CreateEntryFromFile(sourceFileName: file, entryName: Path.GetFileName(file));
                }
            }

            return System.Convert.ToBase64String(File.ReadAllBytes(archivePath));
        }
    }
}
