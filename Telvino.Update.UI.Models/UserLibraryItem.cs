/*
 * Describes a family in the user's local library, using file paths and a preview image in place of
 * storage links. Equality and hashing use only Name, FamilyType and SystemType, so two entries for
 * different files with the same name and type compare equal, and a set or dictionary keeps just
 * one of them. Clone copies every property into a new instance.
 */
using System;

namespace Telvino.Update.UI.Models
{
    public class UserLibraryItem : ICloneable, IEquatable<UserLibraryItem>
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public FamilyType FamilyType { get; set; }
        public string? SystemType { get; set; }
        public string RfaFilePath { get; set; }
        public string PreviewImagePath { get; set; }
        public string PreviewImageLink { get; set; }
        public bool IsFavorite { get; set; }

        public object Clone()
        {
            return new UserLibraryItem
            {
                Id = this.Id,
                Name = this.Name,
                FamilyType = this.FamilyType,
                SystemType = this.SystemType,
                RfaFilePath = this.RfaFilePath,
                PreviewImagePath = this.PreviewImagePath,
                PreviewImageLink = this.PreviewImageLink,
                IsFavorite = this.IsFavorite
            };
        }


        public override bool Equals(object? obj)
        {
            if (obj is null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // For any object that is not a UserLibraryItem, as yields null, and the typed overload
            // then returns false.
            return Equals(obj as UserLibraryItem);
        }

        public bool Equals(UserLibraryItem? uli)
        {
            if (uli is null)
                return false;

            if (ReferenceEquals(this, uli))
                return true;

            // SystemType may be null; String.Compare treats two nulls as equal and sorts null
            // before any string.
            if (String.Compare(Name, uli.Name) == 0 &&
                FamilyType == uli.FamilyType &&
                String.Compare(SystemType, uli.SystemType) == 0)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            return (Name, FamilyType, SystemType).GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
