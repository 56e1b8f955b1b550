namespace WebSigner
{
    /// <summary>
    /// A PKCS#12 file of the personal folder, shown as one row of the file list. Declared in
    /// namespace WebSigner so that it wins over System.IO.FileInfo in the screens.
    /// </summary>
    public class FileInfo : SelectableItem
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string IconSourceName { get; set; }
    }
}
