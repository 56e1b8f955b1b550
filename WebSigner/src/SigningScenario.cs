namespace WebSigner
{
    /// <summary>
    /// How the current signing operation was started.
    /// </summary>
    public enum SigningScenario
    {
        QrCode,
        InternalPortal,
        ExternalApp,
        QesPortal
    }
}
