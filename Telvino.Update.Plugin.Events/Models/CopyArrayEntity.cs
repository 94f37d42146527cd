using Telvino.Update.UI.Models;

namespace Telvino.Update.Plugin.Events.Models
{
    /// <summary>
    /// The copy-array request: the union type to join the sections with (none keeps the default
    /// union) and the section length in feet.
    /// </summary>
    public class CopyArrayEntity
    {
        public FamilyItem FamilyItem { get; set; }

        public double Distance { get; set; }
    }
}
