 /*
  * Cable size with an optional trade-size label beside the base code and numeric size.
  */
 namespace Telvino.Update.Plugin.Models
 {
     public sealed class CableSize : TradeSizeBase
     {
         public CableSize(string code, double size, string tradeSize = null) : base(code, size)
         {
             this.TradeSize = tradeSize;
         }

         public string TradeSize { get; }

         /// <summary>
         /// Shows the label, which is null if none was passed to the constructor.
         /// </summary>
         public override string ToString()
         {
             return this.TradeSize;
         }
     }
 }
