/*
 * Pairs a name with an array of Size values, both set once at construction.
 */
namespace Telvino.Update.Plugin.Models
{
    public class Standard
    {
        public Standard(string name, Size[] sizes)
        {
            Name = name;
            // Keeps the caller's array itself, so later changes to its elements show here.
            Sizes = sizes;
        }

        public string Name { get; }
        public Size[] Sizes { get; }
    }
}
