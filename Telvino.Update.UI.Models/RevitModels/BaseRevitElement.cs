/*
 * Holds the descriptive fields shared by the Revit element models: family, type, model,
 * description, assembly code, manufacturer and URL. They are set once through the constructor and
 * have private setters, so derived classes pass them up through base and cannot change them later.
 */
namespace Telvino.Update.UI.Models.RevitModels
{
    public abstract class BaseRevitElement
    {

        public BaseRevitElement(string family, string type, string model, string description, string assemblyCode, string manufacturer, string url)
        {
            this.Family = family;
            this.Type = type;
            this.Model = model;
            this.Description = description;
            this.AssemblyCode = assemblyCode;
            this.Manufacturer = manufacturer;
            this.Url = url;
        }

        public string Family { get; private set; }
        public string Type { get; private set; }
        public string Model { get; private set; }
        public string Description { get; private set; }
        public string AssemblyCode { get; private set; }
        public string Manufacturer { get; private set; }
        public string Url { get; private set; }
    }
}
