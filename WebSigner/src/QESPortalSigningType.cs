namespace WebSigner
{
    /// <summary>
    /// Protocol 2 signing type taken from the link's sigType: Batch signs one document per round,
    /// Single signs all documents in one round. An unknown value parses as Single.
    /// </summary>
    public enum QESPortalSigningType
    {
        Single = 0,
        Batch = 1
    }
}
