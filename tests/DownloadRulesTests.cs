/*
 * Checks two business rules against the test database: which of the company's invoices in a date
 * window still lack a stored XML, and how the scraping control counts and deletes download rows by
 * day, project and method. Seeded rows sit exactly on a bound or one second beyond it, so an
 * off-by-one in a date comparison flips an assertion.
 */
using CFDI.Draberex.Core.BusinessLayer.MissingInvoices;
using CFDI.Draberex.Core.BusinessLayer.WebScraping;
using CFDI.Draberex.Core.EntityObjects.Enums;
using CFDI.Draberex.Core.EntityObjects.MissingInvoices;
using System;
using System.Linq;
using Xunit;

namespace CFDI.Draberex.Core.Tests
{
    public class DownloadRulesTests : DraberexTestBase
    {
        [Fact]
        public void MissingInvoices_AreTheCompanysInvoicesOfTheWindowWithoutStoredXml()
        {
            var start = new DateTime(2026, 3, 1);
            var end = new DateTime(2026, 3, 2, 10, 15, 0);
            // …01 and …02 lie exactly on the start and end, and …03 and …04 lie one second
            // outside, so both bounds are inclusive. …05 is excluded by its stored XML, and …06
            // because the company is neither issuer nor receiver.
            ImportMetadata("a0000000-0000-0000-0000-000000000001", issued: true, start);
            ImportMetadata("a0000000-0000-0000-0000-000000000002", issued: false, end, active: false);
            ImportMetadata("a0000000-0000-0000-0000-000000000003", issued: true, start.AddSeconds(-1));
            ImportMetadata("a0000000-0000-0000-0000-000000000004", issued: false, end.AddSeconds(1));
            ImportMetadata("a0000000-0000-0000-0000-000000000005", issued: true, start.AddHours(1));
            Execute("INSERT INTO Comprobantes (Uuid, Xml, DownloadMethod, DownloadDate) VALUES ('a0000000-0000-0000-0000-000000000005', '<x/>', 0, now())");
            Execute("INSERT INTO Metadata (Uuid, RfcEmisor, RfcReceptor, FechaEmision, Estatus) VALUES ('a0000000-0000-0000-0000-000000000006', 'OTR040404GH4', 'CLI030303EF3', @p0, 1)", start);

            var missing = new CLS_MissingInvoices_BAL(string.Empty).GetAllMissingInvoices(start, end, CompanyRfc);

            Assert.Equal(new[] { "a0000000-0000-0000-0000-000000000001", "a0000000-0000-0000-0000-000000000002" }, missing.Select(x => x.Uuid));
            // Type follows which side the company is on, and Status mirrors Estatus, so the
            // inactive …02 gives false.
            Assert.Equal(new[] { CLS_MissingInvoice_Info.InvoiceType.Issued, CLS_MissingInvoice_Info.InvoiceType.Received }, missing.Select(x => x.Type));
            Assert.Equal(new[] { true, false }, missing.Select(x => x.Status));
        }

        [Fact]
        public void DailyLimit_CountsTodaysDownloadsOfEachProjectAndMethod()
        {
            var control = new CLS_ScrapingControl_BAL(string.Empty);
            // A method-0 row one second before today's midnight belongs to yesterday and must not
            // count against today's limit of one.
            Execute("INSERT INTO ScrapingControl (ProjectId, DownloadMethod, Date) VALUES (1, 0, @p0)", DateTime.Today.AddSeconds(-1));
            Assert.True(control.CanDownloadByDownloadMethod(1, DownloadMethod.WebScraping, 1));

            control.RegisterDownload(1, DownloadMethod.WebScraping);

            // Today's single download fills the limit of one only for that project and method. A
            // limit of zero refuses even when nothing has been downloaded.
            Assert.False(control.CanDownloadByDownloadMethod(1, DownloadMethod.WebScraping, 1));
            Assert.True(control.CanDownloadByDownloadMethod(1, DownloadMethod.WebService, 1));
            Assert.True(control.CanDownloadByDownloadMethod(2, DownloadMethod.WebScraping, 1));
            Assert.False(control.CanDownloadByDownloadMethod(2, DownloadMethod.WebScraping, 0));
        }

        [Fact]
        public void DeleteHistoricalRegisters_DeletesRowsOnOrBeforeTheCutoff()
        {
            var cutoff = new DateTime(2026, 11, 30, 23, 59, 59);
            // Only the row a second past the cutoff should survive, because a row exactly at the
            // cutoff counts as on or before it.
            Execute("INSERT INTO ScrapingControl (ProjectId, DownloadMethod, Date) VALUES (1, 0, @p0), (1, 0, @p1), (1, 1, @p2)", cutoff.AddDays(-20), cutoff, cutoff.AddSeconds(1));

            new CLS_ScrapingControl_BAL(string.Empty).DeleteHistoricalRegisters(cutoff);

            Assert.Equal(cutoff.AddSeconds(1), Execute("SELECT Date FROM ScrapingControl"));
        }
    }
}
