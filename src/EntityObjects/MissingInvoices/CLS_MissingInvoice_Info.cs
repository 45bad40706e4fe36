using System;

namespace CFDI.Draberex.Core.EntityObjects.MissingInvoices
{
    /// <summary>
    /// An invoice whose metadata is imported but whose XML is not stored yet.
    /// </summary>
    public class CLS_MissingInvoice_Info
    {
        public enum InvoiceType
        {
            Issued,
            Received
        }

        public string Uuid { get; set; }
        public InvoiceType Type { get; set; }
        public DateTime BillingDate { get; set; }
        /// <summary>
        /// True when the metadata says the invoice is active at SAT; only those can be
        /// downloaded by web service.
        /// </summary>
        public bool Status { get; set; }
        public bool Downloaded { get; set; }
        public bool TimeOut { get; set; }
    }
}
