using System.Collections.Generic;

namespace Telvino.Update.UI.Models
{
    /// <summary>
    /// A family the hanger panel offers to place or swap: one entry per loaded library item type
    /// (DiameterType), or one per user family. Library items carry their links in RfaFilePath and
    /// the *Link fields; user families carry local paths.
    /// </summary>
    public class FamilyItem
    {
        /// <summary>
        /// fittings and refDocuments default to null, and user families are built without them, so
        /// both properties can be null.
        /// </summary>
        public FamilyItem(string id, string name, FamilyType familyType, string systemType,
                          string category, string categoryType, string categorySubtype,
                          string diameterType, string rfaFilePath, string txtFileLink,
                          string csvFileLink, string pdfFileLink, string previewImageLink,
                          string previewImagePath, bool isFavorite, string[] fittings = null,
                          List<ReferenceDocumentItem> refDocuments = null)
        {
            Id = id;
            Name = name;
            FamilyType = familyType;
            SystemType = systemType;
            Category = category;
            CategoryType = categoryType;
            CategorySubtype = categorySubtype;
            DiameterType = diameterType;
            RfaFilePath = rfaFilePath;
            TxtFileLink = txtFileLink;
            CsvFileLink = csvFileLink;
            PdfFileLink = pdfFileLink;
            PreviewImageLink = previewImageLink;
            PreviewImagePath = previewImagePath;
            IsFavorite = isFavorite;
            // The array and the list are stored as given, so they stay shared with the caller.
            Fittings = fittings;
            RefDocuments = refDocuments;
        }

        public string Id { get; }
        public string Name { get; }
        public FamilyType FamilyType { get; }
        public string? SystemType { get; }
        public string Category { get; }
        public string CategoryType { get; }
        public string CategorySubtype { get; }
        /// <summary>
        /// Null for user families and for a System library item with a single type. Otherwise it
        /// holds one of the library item's types.
        /// </summary>
        public string DiameterType { get; }
        public string RfaFilePath { get; }
        public string TxtFileLink { get; }
        public string CsvFileLink { get; }
        public string PdfFileLink { get; }
        public string PreviewImageLink { get; }
        public string PreviewImagePath { get; }
        /// <summary>
        /// The only settable property, so toggling a favourite changes this item in place.
        /// Everything else is fixed at construction.
        /// </summary>
        public bool IsFavorite { get; set; }
        public string[]? Fittings { get; }
        public List<ReferenceDocumentItem> RefDocuments { get; }

        public override string ToString()
        {
            return Name;
        }
    }
}
