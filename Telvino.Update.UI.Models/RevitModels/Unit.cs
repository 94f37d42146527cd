/*
 * Units a bill-of-materials quantity can use: Feet is 0 and Integer is 1.
 */
namespace Telvino.Update.UI.Models.RevitModels
{
    public enum Unit
    {
        Feet,
        Integer
    }
}
