/*
 * Carries one invoice's identifiers, status, payment flags and user and document numbers as plain
 * settable properties, with no logic of its own.
 */
namespace ServiceAPI.Moadian.Helpers.DTO
{
    public class InvoiceDTO
    {
        public int Shfacfo { get; set; }
        /// <summary>
        /// An int rather than the StatusFactor enum, so any integer can be assigned; the enum's
        /// members run from 1 to 4.
        /// </summary>
        public int StatusFactor { get; set; }
        public string RandomSerialNumber { get; set; }
        public string TaxID { get; set; }
        public string ReferenceID { get; set; }
        public string HafezeYekta { get; set; }
        public string ShenaseMeli { get; set; }
        /// <summary>
        /// These three flags are independent booleans, so nothing here keeps exactly one of them
        /// set.
        /// </summary>
        public bool Naghd { get; set; }
        public bool Nasieh { get; set; }
        public bool NaghdAndPOs { get; set; }
        public int UserID { get; set; }
        public int ShSanadBargashti { get; set; }
        public int SMDetailsID { get; set; }
    }
}
