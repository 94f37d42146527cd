/*
 * Models a family instance that has only the shared base fields; ToString gives family then type,
 * e.g. "Hanger: Type 1".
 */
namespace Telvino.Update.UI.Models.RevitModels
{
    public class RevitFamilyInstance : BaseRevitElement
    {
        public RevitFamilyInstance(string family, string type, string model, string description, string assemblyCode, string manufacturer, string url) : base(family, type, model, description, assemblyCode, manufacturer, url)
        {
        }

        public override string? ToString()
        {
            return this.Family + ": " + this.Type;
        }
    }
}
