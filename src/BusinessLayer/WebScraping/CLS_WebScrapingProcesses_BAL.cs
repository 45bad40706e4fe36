/*
 * Fetches the company's issued or received invoice metadata from SAT for a date window and inserts
 * it into Metadata. It then downloads the XML of missing invoices through the shared
 * DownloadInvoices loop, under the web-scraping daily limit and time budget. The company RFC comes
 * from CLS_CompaniaBAL. The limits come from the Configuration property, which rereads the
 * settings file on each access, so an edit to the file applies to the next call.
 */
using CFDI.Draberex.Core.EntityObjects.Enums;
using CFDI.Draberex.Core.EntityObjects.MissingInvoices;
using NASA.CONSOFT.CFDI.CORE.BusinessLayer.Global;
using NASA.CONSOFT.CFDI.CORE.Global;
using System;
using System.Collections.Generic;

namespace CFDI.Draberex.Core.BusinessLayer.WebScraping
{
    /// <summary>
    /// Downloads the company's metadata, and missing invoices, from SAT's portal.
    /// </summary>
    public class CLS_WebScrapingProcesses_BAL : CLS_DownloadProcesses_BAL
    {
        public CLS_WebScrapingProcesses_BAL(int projectId, string connectionString) : base(projectId, connectionString)
        {
        }

        public CLS_CompaniaInfo GetCompanyInformation()
        {
            // The company record is queried anew on each call; nothing here keeps it between
            // calls.
            return new CLS_CompaniaBAL().GetCompaniaInfo();
        }

        public int GetWebScrapingLimit()
        {
            // When the settings file is missing or unreadable, Configuration returns defaults, so
            // the limit falls back to 1000.
            return Configuration.MaximumWebScrapingDownloadsPerDay;
        }

        /// <summary>
        /// Imports the company's issued or received metadata of the window and returns how many
        /// rows were new.
        /// </summary>
        public int DownloadAndImportMetadata(DateTime startDate, DateTime endDate, InvoiceType invoiceType)
        {
            var total = 0;
            // Emited asks SAT for the issued side; any other InvoiceType asks for received
            // metadata.
            foreach (var metadata in SATService.GetMetadata(GetCompanyInformation().Rfc, invoiceType == InvoiceType.Emited, startDate, endDate))
            {
                // Because of ON CONFLICT DO NOTHING, ExecuteNonQuery returns 0 for a UUID already
                // stored, so total counts only new rows. For example, 10 fetched rows with 3
                // already known give 7.
                total += Database.ExecuteNonQuery(@"INSERT INTO Metadata (Uuid, RfcEmisor, NombreEmisor, RfcReceptor, NombreReceptor, RfcPac, FechaEmision, FechaCertificacionSat, Monto, EfectoComprobante, Estatus, FechaCancelacion)
                    VALUES (@uuid, @rfcEmisor, @nombreEmisor, @rfcReceptor, @nombreReceptor, @rfcPac, @fechaEmision, @fechaCertificacion, @monto, @efecto, @estatus, @fechaCancelacion) ON CONFLICT (Uuid) DO NOTHING",
                    ("uuid", metadata.Uuid), ("rfcEmisor", metadata.RfcEmisor), ("nombreEmisor", metadata.NombreEmisor), ("rfcReceptor", metadata.RfcReceptor),
                    ("nombreReceptor", metadata.NombreReceptor), ("rfcPac", metadata.RfcPac), ("fechaEmision", metadata.FechaEmision),
                    ("fechaCertificacion", metadata.FechaCertificacionSat), ("monto", metadata.Monto), ("efecto", metadata.EfectoComprobante),
                    ("estatus", metadata.Estatus), ("fechaCancelacion", metadata.FechaCancelacion));
            }

            return total;
        }

        public int ProcessUUIDsByWebScraping(List<CLS_MissingInvoice_Info> invoices, DateTime startDate, DateTime endDate, InvoiceType invoiceType)
        {
            // DownloadInvoices marks the invoices in the caller's list in place (Downloaded,
            // TimeOut). The returned count covers only XML that was stored, not invoices SAT
            // failed to deliver.
            return DownloadInvoices(invoices, DownloadMethod.WebScraping, GetWebScrapingLimit(), Configuration.MaximumExecutionTimeOfWebScraping);
        }
    }
}
