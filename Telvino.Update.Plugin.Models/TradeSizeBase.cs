/*
 * Base size record pairing a code with a numeric size, shared by cable and conduit sizes.
 */
namespace Telvino.Update.Plugin.Models
{
    public class TradeSizeBase
    {
        public TradeSizeBase(string code, double size)
        {
            this.Code = code;
            this.Size = size;
        }

        public string Code { get; }

        public double Size { get; }

        /// <summary>
        /// Format follows the current culture.
        /// </summary>
        public override string ToString()
        {
            return this.Size.ToString();
        }
    }
}
