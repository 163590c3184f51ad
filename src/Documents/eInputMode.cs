/*
 * Chooses how input is supplied: as a URL, plain text or Base64.
 */
namespace SelteRo.Common.Actions.Documents
{
    public enum eInputMode
    {
        Url = 0,
        Text = 1,
        Base64 = 2
    }
}
