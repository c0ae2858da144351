/*
 * A single id, text and integer value triple with no behaviour.
 */
namespace ServiceAPI.Moadian.Helpers.DTO
{
    public class overal_setting
    {
        public int id { get; set; }
        public string dis { get; set; }
        public int value { get; set; }
    }
}
