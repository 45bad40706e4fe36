using CFDI.Draberex.Core.DataAccessLayer;
using CFDI.Draberex.Core.EntityObjects.MissingInvoices;
using System;
using System.Collections.Generic;

namespace CFDI.Draberex.Core.BusinessLayer.MissingInvoices
{
    public class CLS_MissingInvoices_BAL
    {
        private readonly CLS_Database_DAL Database;

        public CLS_MissingInvoices_BAL(string connectionString)
        {
            Database = new CLS_Database_DAL(connectionString);
        }

        /// <summary>
        /// The imported metadata dated within the window (both bounds inclusive) where the company
        /// is the issuer (Issued) or the receiver (Received), and whose XML is not stored yet.
        /// </summary>
        public List<CLS_MissingInvoice_Info> GetAllMissingInvoices(DateTime startDate, DateTime endDate, string companyRfc)
        {
            return Database.ExecuteList(@"SELECT m.Uuid, m.RfcEmisor = @rfc, m.FechaEmision, m.Estatus = 1 FROM Metadata m
                WHERE m.FechaEmision BETWEEN @start AND @end AND (m.RfcEmisor = @rfc OR m.RfcReceptor = @rfc)
                AND NOT EXISTS (SELECT 1 FROM Comprobantes c WHERE c.Uuid = m.Uuid) ORDER BY m.FechaEmision",
                record => new CLS_MissingInvoice_Info
                {
                    Uuid = record.GetString(0),
                    Type = record.GetBoolean(1) ? CLS_MissingInvoice_Info.InvoiceType.Issued : CLS_MissingInvoice_Info.InvoiceType.Received,
                    BillingDate = record.GetDateTime(2),
                    Status = record.GetBoolean(3)
                }, ("start", startDate), ("end", endDate), ("rfc", companyRfc));
        }
    }
}
