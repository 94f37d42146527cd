/*
 * Describes a template by name, optional system type and absolute URI, which only the constructor
 * or derived classes can set; IsChecked is freely settable for selection.
 */
namespace Telvino.Update.UI.Models
{
    public class TemplateItem
    {
        public TemplateItem(string name, string? systemType, string absoluteUri)
        {
            Name = name;
            SystemType = systemType;
            AbsoluteUri = absoluteUri;
        }

        public string Name { get; protected set; }
        public string? SystemType { get; protected set; }
        public string AbsoluteUri { get; protected set; }
        public bool IsChecked { get; set; }
    }
}
