using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Telvino.Update.UI.Models
{
    /// <summary>
    /// Reads the user library file. Every entry is a family the user added, so a FamilyType that
    /// is missing or not one of today's values (files written by older versions) reads as
    /// UserDefined instead of failing the whole file. Writing uses the default serializer.
    /// </summary>
    public class UserLibraryItemConverter : JsonConverter<UserLibraryItem>
    {
        public override bool CanWrite => false;

        public override UserLibraryItem ReadJson(JsonReader reader, Type objectType, UserLibraryItem existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            JObject item = JObject.Load(reader);

            return new UserLibraryItem
            {
                Id = (string)Get(item, nameof(UserLibraryItem.Id)),
                Name = (string)Get(item, nameof(UserLibraryItem.Name)),
                FamilyType = ReadFamilyType(Get(item, nameof(UserLibraryItem.FamilyType))),
                SystemType = (string)Get(item, nameof(UserLibraryItem.SystemType)),
                RfaFilePath = (string)Get(item, nameof(UserLibraryItem.RfaFilePath)),
                PreviewImagePath = (string)Get(item, nameof(UserLibraryItem.PreviewImagePath)),
                PreviewImageLink = (string)Get(item, nameof(UserLibraryItem.PreviewImageLink)),
                IsFavorite = (bool?)Get(item, nameof(UserLibraryItem.IsFavorite)) ?? false
            };
        }

        public override void WriteJson(JsonWriter writer, UserLibraryItem value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        private static JToken Get(JObject item, string name)
        {
            JToken token = item.GetValue(name, StringComparison.OrdinalIgnoreCase);
            return token == null || token.Type == JTokenType.Null ? null : token;
        }

        private static FamilyType ReadFamilyType(JToken token)
        {
            if (token != null &&
                Enum.TryParse(token.ToString(), true, out FamilyType familyType) &&
                Enum.IsDefined(familyType) &&
                familyType != FamilyType.Invalid)
            {
                return familyType;
            }

            return FamilyType.UserDefined;
        }
    }
}
