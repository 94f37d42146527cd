/*
 * Kinds of electrical trade.
 */
namespace Telvino.Update.Plugin.Models
{
    public enum TradeType
    {
        Cable,
        Conduit,
        /// <summary>
        /// Cable is 0 and Conduit 1; Invalid marks the empty placeholder trade.
        /// </summary>
        Invalid = -1
    }
}
