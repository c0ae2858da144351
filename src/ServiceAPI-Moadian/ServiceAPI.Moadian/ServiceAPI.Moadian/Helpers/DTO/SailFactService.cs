/*
 * Holds one record's header values as plain properties: date and time strings, totals, tax status
 * and party identifiers. There is no logic or validation, so every value arrives exactly as it was
 * set.
 */
namespace ServiceAPI.Moadian.Helpers.DTO
{
    public class SailFactService
    {
        public string date { get; set; }
        public string time_ { get; set; }
        /// <summary>
        /// The nullable decimals can hold a missing value, while JozPrice and Count fall back to
        /// zero when never set.
        /// </summary>
        public decimal? vazn { get; set; }
        public decimal? sumlineall_fel { get; set; }
        public decimal? SumTafifAghlam_fel { get; set; }
        public decimal? tax_fel { get; set; }
        public decimal? avarez_fel { get; set; }
        public decimal JozPrice { get; set; }
        public int Count { get; set; }
        public string TaxID { get; set; }
        /// <summary>
        /// The status is kept both as text and as an int, and nothing here keeps the two in step.
        /// </summary>
        public string StatusOfSendingTaxes { get; set; }
        public int StatusOfSendingTaxesInt { get; set; }
        /// <summary>
        /// Dates and times are plain strings, so their format is whatever the code that sets them
        /// supplies.
        /// </summary>
        public string TaxSubmissionDate { get; set; }
        public string TaxSubmissionTime { get; set; }
        public string RandomNumber_10digit { get; set; }
        public string CodeMeli { get; set; }
        public string ShenaseEghtesadi { get; set; }
        public int PersonalityType { get; set; }
        public string ShenaseHoviati { get; set; }
        public string CodeShobeForoshande { get; set; }
        public int KindSM { get; set; }
    }
}
