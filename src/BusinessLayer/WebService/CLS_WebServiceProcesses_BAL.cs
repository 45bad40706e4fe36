using CFDI.Draberex.Core.BusinessLayer.WebScraping;
using CFDI.Draberex.Core.EntityObjects.Enums;
using CFDI.Draberex.Core.EntityObjects.MissingInvoices;
using NASA.CONSOFT.Satelites.AuditaNET.Core.BusinessLayer.SATWSProcess;
using System;
using System.Collections.Generic;

namespace CFDI.Draberex.Core.BusinessLayer.WebService
{
    /// <summary>
    /// Downloads missing invoices through SAT's web service, and files period requests.
    /// </summary>
    public class CLS_WebServiceProcesses_BAL : CLS_DownloadProcesses_BAL
    {
        public CLS_WebServiceProcesses_BAL(int projectId, string connectionString) : base(projectId, connectionString)
        {
        }

        public int GetWebServiceLimit()
        {
            return Configuration.MaximumWebServiceDownloadsPerDay;
        }

        public int ProcessUUIDsByWebService(List<CLS_MissingInvoice_Info> invoices, DateTime startDate, DateTime endDate)
        {
            return DownloadInvoices(invoices, DownloadMethod.WebService, GetWebServiceLimit(), Configuration.MaximumExecutionTimeOfWebService);
        }

        /// <summary>
        /// Saves a request for the company's issued or received invoices of the period and
        /// returns its id.
        /// </summary>
        public int SaveSATRequest(DateTime startDate, DateTime endDate, string companyRfc, InvoiceType invoiceType)
        {
            return new CLS_Solicitud_BAL().Save(new CLS_Solicitud_Info
            {
                FechaInicial = startDate,
                FechaFinal = endDate,
                RFCEmisor = invoiceType == InvoiceType.Emited ? companyRfc : null,
                RFCReceptor = invoiceType == InvoiceType.Received ? companyRfc : null
            });
        }
    }
}
