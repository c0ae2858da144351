/*
 * Groups five point-of-sale values, four as text and one decimal amount, with no behaviour.
 */
namespace ServiceAPI.Moadian.Helpers.DTO
{
    public class PosDetailsService
    {
        public string SwitchID { get; set; }
        public string PazirandeID { get; set; }
        public string PayaneID { get; set; }
        public string ShPeigiri { get; set; }
        public decimal MabPos { get; set; }
    }
}
