/*
 * Classifies families as System, Component or UserDefined, numbered 0 to 2, with Invalid set to
 * -1.
 */
namespace Telvino.Update.UI.Models
{
    public enum FamilyType
    {
        System,
        Component,
        UserDefined,
        Invalid = -1
    }
}
