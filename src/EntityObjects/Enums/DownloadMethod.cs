namespace CFDI.Draberex.Core.EntityObjects.Enums
{
    /// <summary>
    /// Enum that represents the downloads methods which is going to be used.
    /// </summary>
    public enum DownloadMethod
    {
        /// <summary>
        /// Members take implicit values 0 and 1, so WebScraping is the default when nothing is
        /// assigned.
        /// </summary>
        WebScraping,
        WebService
    }
}
