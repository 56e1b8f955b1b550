namespace WebSigner.KeyPoint.Data
{
    /// <summary>
    /// A certificate by its store alias and DER encoding.
    /// </summary>
    public class Certificate
    {
        public string Name { get; set; }
        public byte[] Raw { get; set; }
    }
}
