namespace WebSigner.Menu
{
    /// <summary>
    /// The screens a MenuLink opens.
    /// </summary>
    public enum MenuPageOptions
    {
        Home,
        Documents,
        Settings,
        Help,
        About
    }
}
