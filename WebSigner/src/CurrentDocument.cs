using System.Text.Json.Serialization;
using System.Windows.Input;
using WebSigner.QesPortalProxyClient.Protocols.Protocol2;
using WebSigner.QesPortalProxyClient.QS;

namespace WebSigner
{
    /// <summary>
    /// A document of the current operation with its page cache. Saved as JSON by ActualState, so
    /// the cached pages (temp file paths) and the selection survive a restart.
    /// </summary>
    public class CurrentDocument : SelectableItem
    {
        private DocInfo _documentInfo;
        private bool _detailsShowed;

        public CurrentDocument()
        {
            ShowDetailCommand = new Xamarin.Forms.Command(() => DetailsShowed = !DetailsShowed);
        }

        public CurrentDocument(WebSignerDocumenInfo portalDocumentInfo) : this()
        {
            PortalDocumentInfo = portalDocumentInfo;
        }

        /// <summary>
        /// The document as listed by the portal (protocol 2 only).
        /// </summary>
        public WebSignerDocumenInfo PortalDocumentInfo { get; set; }

        /// <summary>
        /// Setting it sets MaxPages to its page count and gives CachedPages that many empty slots.
        /// A cache of that length is kept, so a JSON read that restores CachedPages first keeps it.
        /// </summary>
        public DocInfo DocumentInfo
        {
            get => _documentInfo;
            set
            {
                _documentInfo = value;
                MaxPages = value?.Pages ?? 0;
                if (value != null && (CachedPages == null || CachedPages.Length != value.Pages))
                {
                    CachedPages = new Page[value.Pages];
                }
                OnPropertyChanged();
                OnPropertyChanged(nameof(DocumentIconSourceName));
            }
        }

        /// <summary>
        /// Pages by zero-based index; null slots are not loaded yet.
        /// </summary>
        public Page[] CachedPages { get; set; }

        public int CurrentPageNumber { get; set; }

        [JsonIgnore]
        public int MaxPages { get; private set; }

        /// <summary>
        /// Whether the detail panel of the list row is open.
        /// </summary>
        [JsonIgnore]
        public bool DetailsShowed
        {
            get => _detailsShowed;
            set
            {
                if (_detailsShowed != value)
                {
                    _detailsShowed = value;
                    OnPropertyChanged();
                }
            }
        }

        [JsonIgnore]
        public ICommand ShowDetailCommand { get; }

        /// <summary>
        /// Icon image of the list row: the portal's icon, or for Other the one matching the
        /// content type.
        /// </summary>
        [JsonIgnore]
        public string DocumentIconSourceName
        {
            get
            {
                var icon = PortalDocumentInfo?.Icon ?? DocumentInfoIcon.Other;
                if (icon == DocumentInfoIcon.Other && DocumentInfo?.ContentType != null)
                {
                    var contentType = DocumentInfo.ContentType.ToLowerInvariant();
                    if (contentType.Contains("pdf")) icon = DocumentInfoIcon.Pdf;
                    else if (contentType.Contains("word")) icon = DocumentInfoIcon.Word;
                    else if (contentType.Contains("excel") || contentType.Contains("sheet")) icon = DocumentInfoIcon.Excel;
                    else if (contentType.StartsWith("image/")) icon = DocumentInfoIcon.Image;
                    else if (contentType.Contains("html")) icon = DocumentInfoIcon.Html;
                    else if (contentType.Contains("xml")) icon = DocumentInfoIcon.Xml;
                    else if (contentType.StartsWith("text/")) icon = DocumentInfoIcon.Text;
                }
                return $"doc_icon_{icon.ToString().ToLowerInvariant()}.png";
            }
        }
    }
}
