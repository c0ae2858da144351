/*
 * Holds one line item's code, name, quantities, prices and tax amounts as settable properties,
 * with no logic.
 */
namespace ServiceAPI.Moadian.Helpers.DTO
{
    public class SubSailFactService
    {
        public int RDF { get; set; }
        public string Coka { get; set; }
        public string naka { get; set; }
        public decimal Mohvah { get; set; }
        /// <summary>
        /// The nullable amounts can be absent; Mohvah, JOZPRICE and Vazn are non-nullable and read
        /// as zero when unset.
        /// </summary>
        public decimal? tedvah_fel { get; set; }
        public decimal? tedjoz_fel { get; set; }
        public decimal JOZPRICE { get; set; }
        public decimal? litakhma_fel { get; set; }
        public decimal? ptax { get; set; }
        public decimal? pavarez { get; set; }
        public decimal? tax_fel { get; set; }
        public decimal? avarez_fel { get; set; }
        public decimal Vazn { get; set; }
    }
}
