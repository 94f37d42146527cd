/*
 * Integer is 0 and Length is 1, the reverse of Unit's order, so casting by number between the two
 * enums does not match the names.
 */
namespace Telvino.Update.UI.Models.RevitModels
{
    public enum UnitType
    {
        Integer,
        Length,
    }
}
