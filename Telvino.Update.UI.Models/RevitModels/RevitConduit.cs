/*
 * Adds size, length, part number and trade size for a conduit to the shared element fields, all
 * fixed at construction.
 */
namespace Telvino.Update.UI.Models.RevitModels
{
    public class RevitConduit : BaseRevitElement
    {
        public RevitConduit(string family, string type, string model, string description, string assemblyCode, string manufacturer, string url, string size, double length, string partNumber, string tradeSize) : base(family, type, model, description, assemblyCode, manufacturer, url)
        {
            Size = size;
            Length = length;
            PartNumber = partNumber;
            TradeSize = tradeSize;
        }

        public string Size { get; private set; }
        public double Length { get; private set; }
        public string PartNumber { get; private set; }
        public string TradeSize { get; private set; }

        /// <summary>
        /// Shows the type and then the size; e.g. Type A with Size 2 gives "A: 2".
        /// </summary>
        public override string? ToString()
        {
            return Type + ": " + Size;
        }
    }
}
