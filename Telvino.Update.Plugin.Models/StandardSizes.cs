/*
 * Named tables of standard sizes, each row pairing a trade size with inner and outer diameter and
 * minimum bend radius.
 */
namespace Telvino.Update.Plugin.Models
{
    public class Size
    {
        public Size(double tradeSize, double innerDiameter, double outerDiameter, double minimumBendRadius)
        {
            this.TradeSize = tradeSize;
            this.InnerDiameter = innerDiameter;
            this.OuterDiameter = outerDiameter;
            this.MinimumBendRadius = minimumBendRadius;
        }

        public double TradeSize { get; }

        public double InnerDiameter { get; }

        public double OuterDiameter { get; }

        public double MinimumBendRadius { get; }
    }

    /// <summary>
    /// A named set of such rows; the array is stored by reference and its order is kept as given.
    /// </summary>
    public class StandardSizes
    {
        public StandardSizes(string name, Size[] sizes)
        {
            this.Name = name;
            this.Sizes = sizes;
        }

        public string Name { get; }

        public Size[] Sizes { get; }
    }
}
