/*
 * Runs the whole daily process end to end against the stub SAT folder, the database and the
 * notifications folder, one scenario per test. The scenarios cover a normal run, the web scraping
 * limit spent, both limits spent, the scraping time spent, the main time spent, and a step still
 * blocked when the main time runs out. Each test shapes the run through the settings file and
 * through what is published at SAT or already imported. It then reads back stored XML, download
 * counters, period requests and notification files.
 */
using CFDI.Draberex.Core.BusinessLayer.Classes;
using Npgsql;
using System;
using System.Threading.Tasks;
using Xunit;

namespace CFDI.Draberex.Core.Tests
{
    public class DraberexProcessTests : DraberexTestBase
    {
        /// <summary>
        /// Static, so it is read once when the class is first used and every published date in
        /// these tests refers to that same day.
        /// </summary>
        private static readonly DateTime Today = DateTime.Today;

        [Fact]
        public void ExecuteProcess_StoresWhatSATDeliversAndNotifiesWhatIsStillMissing()
        {
            // …111 is issued and delivered, while …222 is received but has no XML at SAT, so only
            // the first can be stored.
            PublishAtSAT("11111111-1111-1111-1111-111111111111", issued: true, Today);
            PublishAtSAT("22222222-2222-2222-2222-222222222222", issued: false, Today, delivered: false);
            var processGuid = Guid.NewGuid().ToString();

            new CLS_DraberexProcess_BAL(string.Empty, 0, processGuid) { BackDays = 1 }.ExecuteProcess();

            // Both metadata rows are imported although only one XML arrives. The one download is
            // counted once under method 0 for project 1, the ProjectCode the base class sets when
            // none is given.
            Assert.Equal(2, Count("SELECT count(*) FROM Metadata"));
            Assert.Equal("11111111-1111-1111-1111-111111111111", Execute("SELECT string_agg(Uuid, ',') FROM Comprobantes WHERE DownloadMethod = 0"));
            Assert.Equal(1, Count("SELECT count(*) FROM ScrapingControl WHERE ProjectId = 1 AND DownloadMethod = 0"));
            // The undelivered invoice is the single missing UUID, appears in the received count
            // and gets its own message.
            var notice = Assert.Single(Notices("DRABEREX_DAILY_SQUARE_ERROR"));
            Assert.Contains("No se pudieron descargar 1 UUIDs.", notice);
            Assert.Contains("<td>Recibidos</td><td>1</td>", notice);
            Assert.Contains("El SAT no entregó el XML del comprobante 22222222-2222-2222-2222-222222222222", notice);
            // No log rows are left for this run's guid once it ends.
            Assert.Equal(0, Count("SELECT count(*) FROM ProcessLogs WHERE ProcessGuid = @p0", processGuid));
        }

        [Fact]
        public void ExecuteProcess_OverTheScrapingLimitDownloadsActiveInvoicesByWebServiceUpToItsLimit()
        {
            // No scraping downloads are allowed and only one by web service, so downloads have to
            // go through the web service path.
            WriteConfiguration(webScrapingLimit: 0, webServiceLimit: 1);
            // …333 is active and a day old, …444 is inactive and …888 is active today. The test
            // expects only the older active one to use the single web service download.
            PublishAtSAT("33333333-3333-3333-3333-333333333333", issued: true, Today.AddDays(-1));
            PublishAtSAT("44444444-4444-4444-4444-444444444444", issued: true, Today, active: false);
            PublishAtSAT("88888888-8888-8888-8888-888888888888", issued: true, Today);

            new CLS_DraberexProcess_BAL().ExecuteProcess();

            Assert.Equal("33333333-3333-3333-3333-333333333333", Execute("SELECT string_agg(Uuid, ',') FROM Comprobantes WHERE DownloadMethod = 1"));
            Assert.Equal(1, Count("SELECT count(*) FROM ScrapingControl WHERE DownloadMethod = 1"));
            var notice = Assert.Single(Notices("DRABEREX_DAILY_SQUARE_ERROR"));
            // …444 and …888 stay missing, hence two issued, and reaching the limit adds no limit
            // message to this notice.
            Assert.Contains("<td>Emitidos</td><td>2</td>", notice);
            Assert.DoesNotContain("máximo de descargas", notice);
        }

        [Fact]
        public void ExecuteProcess_OverBothLimitsFilesOnePeriodRequestPerTypeAndNotifiesThem()
        {
            // With both limits at zero no XML can be downloaded, so the run files period requests
            // instead.
            WriteConfiguration(webScrapingLimit: 0, webServiceLimit: 0);
            PublishAtSAT("55555555-5555-5555-5555-555555555555", issued: true, Today);
            PublishAtSAT("66666666-6666-6666-6666-666666666666", issued: false, Today);

            new CLS_DraberexProcess_BAL().ExecuteProcess();

            Assert.Equal(0, Count("SELECT count(*) FROM Comprobantes"));
            // One request per type: the issued one names the company as issuer, has no receiver
            // and starts yesterday. The received one is the reverse.
            Assert.Equal(1, Count("SELECT count(*) FROM Solicitudes WHERE RFCEmisor = @p0 AND RFCReceptor IS NULL AND FechaInicial = @p1", CompanyRfc, Today.AddDays(-1)));
            Assert.Equal(1, Count("SELECT count(*) FROM Solicitudes WHERE RFCReceptor = @p0 AND RFCEmisor IS NULL", CompanyRfc));
            var notice = Assert.Single(Notices("DRABEREX_SENDING_PERIOD_REQUEST_INFORMATION"));
            Assert.Contains("Se enviaron 2 solicitudes por período.", notice);
            Assert.Contains("<td>Emitido</td>", notice);
            Assert.Contains("<td>Recibido</td>", notice);
            // No daily error notice at all is expected in this run.
            Assert.Empty(Notices("DRABEREX_DAILY_SQUARE_ERROR"));
        }

        [Fact]
        public void ExecuteProcess_WhenTheScrapingMinutesRunOutLeavesTheRestTimedOut()
        {
            // Zero minutes of web scraping leaves no time for even one download, though the limits
            // would allow ten.
            WriteConfiguration(webScrapingLimit: 10, webServiceLimit: 10, webScrapingMinutes: 0);
            PublishAtSAT("99999999-9999-9999-9999-999999999999", issued: true, Today);

            new CLS_DraberexProcess_BAL().ExecuteProcess();

            Assert.Equal(0, Count("SELECT count(*) FROM Comprobantes"));
            Assert.Contains("Se ha alcanzado el tiempo máximo de ejecución del proceso por Web Scraping", Assert.Single(Notices("DRABEREX_DAILY_SQUARE_ERROR")));
        }

        [Fact]
        public void ExecuteProcess_StoppedAtItsTimeLimitStillNotifiesTheMissingInvoices()
        {
            // Zero minutes for the main process stops the run early. …777 goes straight into
            // Metadata, so it is already known as missing without SAT.
            WriteConfiguration(webScrapingLimit: 10, webServiceLimit: 10, mainProcessMinutes: 0);
            ImportMetadata("77777777-7777-7777-7777-777777777777", issued: true, Today);

            new CLS_DraberexProcess_BAL().ExecuteProcess();

            var notice = Assert.Single(Notices("DRABEREX_DAILY_SQUARE_ERROR"));
            Assert.Contains("El proceso fue detenido tras 0 minutos de ejecución.", notice);
            Assert.Equal(0, Count("SELECT count(*) FROM Comprobantes"));
        }

        [Fact]
        public void ExecuteProcess_StoppedWhileAStepIsRunningWaitsForThatStepBeforeItsLastChecks()
        {
            WriteConfiguration(webScrapingLimit: 10, webServiceLimit: 10, mainProcessMinutes: 1);
            PublishAtSAT("12121212-1212-1212-1212-121212121212", issued: true, Today);
            // Command Timeout=0 lets Npgsql wait for the lock without limit instead of failing at
            // its default 30-second command timeout.
            var connectionString = Environment.GetEnvironmentVariable("SystemConnectionString") + ";Command Timeout=0";

            // A slow database: storing the XML waits until five seconds after the time limit.
            using (var connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();
                var transaction = connection.BeginTransaction();
                // PostgreSQL's EXCLUSIVE mode still lets other sessions read the table, so only
                // writes to Comprobantes wait.
                new NpgsqlCommand("LOCK TABLE Comprobantes IN EXCLUSIVE MODE", connection, transaction).ExecuteNonQuery();
                // The commit frees the table 65 seconds from now, five seconds past the one-minute
                // limit set above, while ExecuteProcess is still running.
                var release = Task.Delay(TimeSpan.FromSeconds(65)).ContinueWith(_ => transaction.Commit());

                // The run gets the connection string with the unlimited timeout, so its blocked
                // insert waits rather than failing.
                new CLS_DraberexProcess_BAL(connectionString).ExecuteProcess();

                Assert.Equal(1, Count("SELECT count(*) FROM ScrapingControl"));
                // Waiting keeps the locking connection open until the commit has run. Leaving the
                // using block first would dispose it under the pending task.
                release.Wait();
            }
            // After the commit the blocked insert has gone through, and the run leaves no log rows
            // behind.
            Assert.Equal(1, Count("SELECT count(*) FROM Comprobantes"));
            Assert.Equal(0, Count("SELECT count(*) FROM ProcessLogs"));
        }
    }
}
