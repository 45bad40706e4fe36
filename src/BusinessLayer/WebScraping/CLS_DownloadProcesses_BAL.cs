using CFDI.Draberex.Core.BusinessLayer.Configuration;
using CFDI.Draberex.Core.BusinessLayer.ProcessLogs;
using CFDI.Draberex.Core.DataAccessLayer;
using CFDI.Draberex.Core.EntityObjects.Configuration;
using CFDI.Draberex.Core.EntityObjects.Enums;
using CFDI.Draberex.Core.EntityObjects.MissingInvoices;
using CFDI.Draberex.Core.Global;
using SAT.Services;
using System.Collections.Generic;
using System.Diagnostics;

namespace CFDI.Draberex.Core.BusinessLayer.WebScraping
{
    /// <summary>
    /// What the web-scraping and web-service downloads share: the XML of each missing invoice is
    /// asked of SAT, stored and counted against the daily limit of its download method.
    /// </summary>
    public abstract class CLS_DownloadProcesses_BAL
    {
        protected readonly int ProjectId;
        private protected readonly CLS_Database_DAL Database;
        protected readonly CLS_SAT_Service SATService = new CLS_SAT_Service();
        private readonly CLS_ProcessLog_BAL ProcessLogBAL;
        private readonly CLS_ScrapingControl_BAL ScrapingControlBAL;

        /// <summary>
        /// The run whose logs receive this component's errors.
        /// </summary>
        public string ProcessGuid { get; set; } = string.Empty;

        protected CLS_DownloadProcesses_BAL(int projectId, string connectionString)
        {
            ProjectId = projectId;
            Database = new CLS_Database_DAL(connectionString);
            ProcessLogBAL = new CLS_ProcessLog_BAL(connectionString);
            ScrapingControlBAL = new CLS_ScrapingControl_BAL(connectionString);
        }

        protected static CLS_Configuration_Info Configuration
        {
            get { return new CLS_Configuration_BAL().LoadFromFile() ?? new CLS_Configuration_Info(); }
        }

        /// <summary>
        /// Downloads the invoices one by one while the daily limit allows and the minutes last.
        /// An invoice that SAT does not deliver is logged as an error; when the minutes run out,
        /// the rest are marked TimeOut. Returns how many were stored.
        /// </summary>
        protected int DownloadInvoices(List<CLS_MissingInvoice_Info> invoices, DownloadMethod downloadMethod, int maximumDownloads, int maximumMinutes)
        {
            var total = 0;
            var stopwatch = Stopwatch.StartNew();
            for (var i = 0; i < invoices.Count; i++)
            {
                var invoice = invoices[i];
                if (stopwatch.Elapsed.TotalMinutes >= maximumMinutes)
                {
                    invoices.GetRange(i, invoices.Count - i).ForEach(x => x.TimeOut = true);
                    break;
                }

                if (!ScrapingControlBAL.CanDownloadByDownloadMethod(ProjectId, downloadMethod, maximumDownloads))
                    break;

                var xml = SATService.GetXml(invoice.Uuid);
                if (xml == null)
                {
                    ProcessLogBAL.PushLog(ProcessGuid, "Descargando el comprobante " + invoice.Uuid, false, "El SAT no entregó el XML del comprobante " + invoice.Uuid, "", eLogType.Error, eLogLevel.Support);
                    continue;
                }

                Database.ExecuteNonQuery("INSERT INTO Comprobantes (Uuid, Xml, DownloadMethod, DownloadDate) VALUES (@uuid, @xml, @method, @date) ON CONFLICT (Uuid) DO NOTHING",
                    ("uuid", invoice.Uuid), ("xml", xml), ("method", (int)downloadMethod), ("date", Funciones.GetDateTimeNow()));
                ScrapingControlBAL.RegisterDownload(ProjectId, downloadMethod);
                invoice.Downloaded = true;
                total++;
            }

            return total;
        }
    }
}
