namespace WebSigner
{
    /// <summary>
    /// State of the signing operation, persisted as int by ActualState (0 = None).
    /// </summary>
    public enum State
    {
        None = 0,
        Initialized = 1,
        ChoosingCertificate = 2
    }
}
