/*
 * Tracks whether a hanger is being edited and which one it is; the constructor calls Deactivate,
 * so a new instance starts inactive with a null name.
 */
namespace Telvino.Update.UI.Models.Hanger
{
    public class HangerEditing
    {
        public bool IsActive { get; set; }
        public string HangerName { get; set; } = null!;


        public HangerEditing()
        {
            Deactivate();
        }
        public void Activate(string hangerName)
        {
            IsActive = true;
            HangerName = hangerName;
        }

        public void Deactivate()
        {
            IsActive = false;
            HangerName = null!;
        }
    }
}
