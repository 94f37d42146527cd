using Prism.Mvvm;
using System;
using System.Collections.Generic;

namespace Telvino.Update.UI.Models
{
    /// <summary>
    /// A coupling family of the auto-coupling catalogue. Online entries carry FamilyUri and
    /// ThumbnailUri; FamilyPath and ThumbnailPath point at the downloaded files.
    /// </summary>
    public class CouplingItem : BindableBase
    {
        private bool _isSelected;

        public CouplingItem()
        {
        }

        public CouplingItem(string name, string familyPath, string thumbnailPath, DateTime lastModified)
        {
            Name = name;
            FamilyPath = familyPath;
            ThumbnailPath = thumbnailPath;
            LastModified = lastModified;
        }

        public string Name { get; set; }
        public string FamilyUri { get; set; }
        public string ThumbnailUri { get; set; }
        public string FamilyPath { get; set; }
        public string ThumbnailPath { get; set; }
        public DateTime LastModified { get; set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetProperty(ref _isSelected, value); }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Catalogue entries with the same name are one coupling: each is stored as a file named
    /// after it.
    /// </summary>
    public class CouplingItemEqualityComparer : IEqualityComparer<CouplingItem>
    {
        public bool Equals(CouplingItem? x, CouplingItem? y)
        {
            if (ReferenceEquals(x, y))
                return true;

            if (x is null || y is null)
                return false;

            return String.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(CouplingItem obj)
        {
            return obj.Name?.ToUpperInvariant().GetHashCode() ?? 0;
        }
    }
}
