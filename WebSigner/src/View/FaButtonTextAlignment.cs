namespace WebSigner.View
{
    /// <summary>
    /// Where FaButton puts its icon. Left and Right use a separate icon label at that edge;
    /// CenterLeft and CenterRight put the icon before or after the centred text.
    /// </summary>
    public enum FaButtonTextAlignment
    {
        Left,
        Right,
        CenterLeft,
        CenterRight
    }
}
