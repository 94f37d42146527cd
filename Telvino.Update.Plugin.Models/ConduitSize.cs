/*
 * Conduit size that adds nothing to the base code and numeric size.
 */
namespace Telvino.Update.Plugin.Models
{
    public sealed class ConduitSize : TradeSizeBase
    {
        public ConduitSize(string code, double size) : base(code, size)
        {
        }

        public string TradeSize { get; }
        
        /// <summary>
        /// Prints the numeric size in the current culture's number format.
        /// </summary>
        public override string ToString()
        {
            return this.Size.ToString();
        }
    }
}
