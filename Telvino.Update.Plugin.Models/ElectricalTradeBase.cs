/*
 * Immutable description of a cable or conduit product: its name, maker, link, text, trade type and
 * available sizes.
 */
namespace Telvino.Update.Plugin.Models
{
    public class ElectricalTradeBase
    {
        public ElectricalTradeBase(
            string name, 
            string manufacturer,
            string url,
            string description,
            TradeType tradeType,
            TradeSizeBase[] sizes)
        {
            this.Name = name;
            this.Manufacturer = manufacturer;
            this.Url = url;
            this.Description = description;
            this.TradeType = tradeType;
            // The array reference is kept as given, so later changes to the caller's array show
            // through Sizes.
            this.Sizes = sizes;
        }

        public string Name { get; }

        public string Manufacturer { get; }

        public string Url { get; }
        
        public string Description { get; }

        public TradeType TradeType { get; }
        
        public TradeSizeBase[] Sizes { get; }

        /// <summary>
        /// Each read builds a fresh instance with all fields null and type Invalid, so compare
        /// TradeType rather than references.
        /// </summary>
        public static ElectricalTradeBase InvalidElectricalTrade
        {
            get { return new ElectricalTradeBase(null, null, null, null, TradeType.Invalid, null); }
        }
    }
}
