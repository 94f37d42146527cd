/*
 * A single bill-of-materials line: a part's descriptive fields plus a Quantity whose Unit says
 * whether it counts feet or whole items. Unlike the Revit element models, every property here can
 * be set.
 */
namespace Telvino.Update.UI.Models.RevitModels
{
    public class BillMaterial
    {
        public string PartDescription { get; set; }
        public Unit Unit { get; set; }
        public double Quantity { get; set; }
        public string Family { get; set; }
        public string Type { get; set; }
        public string Model { get; set; }
        public string Description { get; set; }
        public string AssemblyCode { get; set; }
        public string Manufacturer { get; set; }
        public string Url { get; set; }
        public string PartNumber { get; set; }
        public string TradeSize { get; set; }
    }
}
