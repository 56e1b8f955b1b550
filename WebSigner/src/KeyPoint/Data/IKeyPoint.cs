namespace WebSigner.KeyPoint.Data
{
    /// <summary>
    /// A KeyPoint device client. The KeyPoint store is not offered, so it has no members.
    /// </summary>
    public interface IKeyPoint
    {
    }
}
