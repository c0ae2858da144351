/*
 * Defines named integer codes; the explicit values fix the integer that each member converts to
 * and from.
 */
namespace ServiceAPI.Moadian.Helpers
{
    public enum StatusFactor
    {
        New = 1,
        Modified = 2,
        Replaced = 3,
        Delete = 4
    }

    public enum StatusSM
    {
        Unknown = 0,
        SuccessfulSentToSM = 1,
        Error = 2
    }

    public enum PersonalityType
    {
        Natural = 1
    }

    public enum WorkAction
    {
        BargashtAzForooshSM = 357
    }
}
