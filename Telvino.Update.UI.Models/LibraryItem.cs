/*
 * Describes a library family by its classification, with links to its RFA, text, CSV, PDF and
 * preview files. Equality and the hash code use only Name, FamilyType, SystemType and the three
 * Category fields, so items with a different Id or different links can still compare equal. Clone
 * copies every property, making a new Types array but sharing the RefDocuments list and the
 * Fittings array with the source. GetRelativeStorageUri derives a folder path from RfaFileLink.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Telvino.Update.UI.Models
{
    public class LibraryItem : ICloneable, IEquatable<LibraryItem>
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public FamilyType FamilyType { get; set; }
        public string SystemType { get; set; }
        public string Category { get; set; }
        public string CategoryType { get; set; }
        public string CategorySubtype { get; set; }
        public string RfaFileLink { get; set; }
        public string TxtFileLink { get; set; }
        public string CsvFileLink { get; set; }
        public string PdfFileLink { get; set; }
        public string PreviewImageLink { get; set; }
        public string[] Types { get; set; }
        public bool? IsLoaded { get; set; }
        public bool IsFavorite { get; set; }
        public List<ReferenceDocumentItem> RefDocuments { get; set; }
        public string[]? Fittings { get; set; }

        /// <summary>
        /// Types must be non-null here, because its Clone is called directly.
        /// </summary>
        public object Clone()
        {
            return new LibraryItem
            {
                Id = this.Id,
                Name = this.Name,
                FamilyType = this.FamilyType,
                SystemType = this.SystemType,
                Category = this.Category,
                CategoryType = this.CategoryType,
                CategorySubtype = this.CategorySubtype,
                RfaFileLink = this.RfaFileLink,
                TxtFileLink = this.TxtFileLink,
                CsvFileLink = this.CsvFileLink,
                PdfFileLink = this.PdfFileLink,
                PreviewImageLink = this.PreviewImageLink,
                Types = this.Types.Clone() as string[],
                IsLoaded = this.IsLoaded,
                RefDocuments = this.RefDocuments,
                IsFavorite = this.IsFavorite,
                Fittings = this.Fittings
            };
        }

        public override bool Equals(object? obj)
        {
            if (obj is null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // For any object that is not a LibraryItem, as yields null, and the typed overload
            // then returns false.
            return Equals(obj as LibraryItem);
        }

        public bool Equals(LibraryItem? li)
        {
            if (li is null)
                return false;

            if (ReferenceEquals(this, li))
                return true;

            // String.Compare without options is case- and culture-sensitive, and two null strings
            // compare as equal.
            if (String.Compare(this.Name, li.Name) == 0 &&
                this.FamilyType == li.FamilyType &&
                String.Compare(SystemType, li.SystemType) == 0 &&
                String.Compare(Category, li.Category) == 0 &&
                String.Compare(CategoryType, li.CategoryType) == 0 &&
                String.Compare(CategorySubtype, li.CategorySubtype) == 0)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the same six fields that Equals compares, so equal items land in the same
            // hash bucket.
            return (Name, FamilyType, SystemType, Category, CategoryType, CategorySubtype).GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }

        public string GetRelativeStorageUri()
        {
            string extensionFile = Path.GetExtension(RfaFileLink);
            List<string> uriFragments = RfaFileLink.Replace(extensionFile, "")
                                                   .Split('/')
                                                   .ToList();
            // The link needs at least five segments, or this RemoveRange or the RemoveAt below
            // throws.
            uriFragments.RemoveRange(0, 4);    // remove parts of the uri until Product, and family category folder
            uriFragments.RemoveAt(uriFragments.Count - 1);

            return String.Join("/", uriFragments.ToArray());
        }
    }
}
