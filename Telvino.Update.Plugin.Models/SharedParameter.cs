/*
 * Holds the settings of one Revit shared parameter and turns them into the options object Revit
 * uses to create its external definition.
 */
using Autodesk.Revit.DB;
using System;

namespace Telvino.Update.Plugin.Models
{
    public class SharedParameter
    {
        public SharedParameter(string name, Guid guid, string description, string type, bool userModifiable, bool hideWhenNoValue, bool visible)
        {
            this.Name = name;
            this.Guid = guid;
            this.Description = description;
            this.Type = type;
            this.UserModifiable = userModifiable;
            this.HideWhenNoValue = hideWhenNoValue;
            this.Visible = visible;
        }

        public string Name { get;}

        public Guid Guid { get;}

        public string Description { get;}

        public string Type { get;}

        public bool UserModifiable { get; }

        public bool HideWhenNoValue { get; }

        public bool Visible { get; }

        /// <summary>
        /// Builds a new options object on each call, copying name, GUID, description, visibility
        /// and edit flags; the definition is always typed as text.
        /// </summary>
        public ExternalDefinitionCreationOptions GetOptions()
            {
                // The spec id for plain text is rewrapped from its type-id string.
                var typeId = new ForgeTypeId(SpecTypeId.String.Text.TypeId);
 
                var options = new ExternalDefinitionCreationOptions(this.Name, typeId);
                options.HideWhenNoValue = this.HideWhenNoValue;
                // Setting the GUID fixes the parameter's identity, so definitions made from the
                // same data match across shared parameter files.
                options.GUID = this.Guid;
                options.Description = this.Description;
                options.UserModifiable = this.UserModifiable;
                options.Visible = this.Visible;
                    
                return options;
            }
    }
}
