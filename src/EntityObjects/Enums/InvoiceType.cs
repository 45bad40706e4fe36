namespace CFDI.Draberex.Core.EntityObjects.Enums
{
    /// <summary>
    /// Types of invoices to download
    /// </summary>
    public enum InvoiceType
    {
        /// <summary>
        /// Implicit values 0 to 2; All is a separate value, not a combination of the other two.
        /// </summary>
        Emited,
        Received,
        All
    }
}
