namespace FenlaLor.Models
{
    /// <summary>
    /// When the PDF preview is refreshed: on each selection, or only via the
    /// preview button.
    /// </summary>
    public enum PdfPreviewTrigger
    {
        /// <summary>
        /// Refreshes on every selection change; ViaPreviewButton waits for the button.
        /// </summary>
        OnEachSelection,
        ViaPreviewButton
    }
}
