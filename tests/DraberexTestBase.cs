/*
 * Gives every test class the same starting state and helpers. The constructor points the
 * environment variables read by the stubs and the code under test at a database, a project and
 * this instance's own temp folders, and fixes the culture. It then truncates the listed tables and
 * seeds the company and the default notifications. Environment variables, the one settings file
 * beside the binaries and the database are all process-wide, so the assembly runs tests one at a
 * time. Helpers let a test write settings, publish invoices in the stub SAT folder, import
 * metadata, run SQL and read the notification files.
 */
using CFDI.Draberex.Core.BusinessLayer.Configuration;
using CFDI.Draberex.Core.BusinessLayer.Notifications;
using Npgsql;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CFDI.Draberex.Core.Tests
{
    /// <summary>
    /// Each test starts from empty tables (in the database that setup-db.sh prepares), one company,
    /// the module's notifications, a SAT folder and a notifications folder of its own, and the
    /// shipped settings file, which is put back afterwards.
    /// </summary>
    public abstract class DraberexTestBase : IDisposable
    {
        /// <summary>
        /// Appears as issuer or receiver in every invoice the helpers create, and is the company
        /// seeded in Companias.
        /// </summary>
        protected const string CompanyRfc = "EPR010101AB1";
        protected const string CompanyName = "Empresa de Prueba SA de CV";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets fresh, uniquely named temp
        /// folders.
        /// </summary>
        protected readonly string SATFolder = Directory.CreateTempSubdirectory("sat").FullName;
        protected readonly string NotificationsFolder = Directory.CreateTempSubdirectory("notifications").FullName;
        /// <summary>
        /// The settings file beside the test binaries that the code under test reads and
        /// WriteConfiguration overwrites.
        /// </summary>
        private readonly string ConfigurationPath = Path.Combine(AppContext.BaseDirectory, CLS_Configuration_BAL.FileName);
        /// <summary>
        /// The file's text as shipped, read before any test changes it and written back in Dispose.
        /// </summary>
        private readonly string ShippedConfiguration;

        protected DraberexTestBase()
        {
            // Values already set in the environment win; these defaults apply only when none is
            // set.
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SystemConnectionString")))
                Environment.SetEnvironmentVariable("SystemConnectionString", "Host=localhost;Database=draberex;Username=draberex;Password=draberex");
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ProjectCode")))
                Environment.SetEnvironmentVariable("ProjectCode", "1");
            // Under the invariant culture, the ':' time separator and AM/PM designators of
            // formatted dates come out alike on every machine. The default thread culture extends
            // this to threads started later.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // Set on each construction so the SAT stub and the notification service use this
            // test's folders.
            Environment.SetEnvironmentVariable("SATFolder", SATFolder);
            Environment.SetEnvironmentVariable("NotificationsFolder", NotificationsFolder);
            ShippedConfiguration = File.ReadAllText(ConfigurationPath);

            // Naming all the tables in one TRUNCATE lets PostgreSQL clear them even where one
            // references another.
            Execute(@"TRUNCATE Metadata, Comprobantes, ProcessLogs, ScrapingControl, ProcesosModulos, EmailTemplates, Senders,
                Notificaciones, DestinatariosNotificacion, Groups, Companias, Solicitudes");
            Execute("INSERT INTO Companias (Rfc, RazonSocial) VALUES (@p0, @p1)", CompanyRfc, CompanyName);
            // Seeds the sender, group, templates and notifications the notices go through;
            // NotificationTests counts these rows.
            new CLS_Notification_BAL().VerifyDefaultNotifications();
        }

        public void Dispose()
        {
            // Restores the settings first, then removes both temp folders with their files.
            File.WriteAllText(ConfigurationPath, ShippedConfiguration);
            Directory.Delete(SATFolder, true);
            Directory.Delete(NotificationsFolder, true);
        }

        protected static object Execute(string sql, params object[] values)
        {
            using (var connection = new NpgsqlConnection(Environment.GetEnvironmentVariable("SystemConnectionString")))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                for (var i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        protected static long Count(string sql, params object[] values)
        {
            // PostgreSQL's count(*) is a bigint, and Convert.ToInt64 accepts it as well as other
            // numeric results.
            return Convert.ToInt64(Execute(sql, values));
        }

        /// <summary>
        /// Replaces the whole settings file with only these four values. When a test does not pass
        /// them, the main process gets 30 minutes and web scraping 20.
        /// </summary>
        protected void WriteConfiguration(int webScrapingLimit, int webServiceLimit, int mainProcessMinutes = 30, int webScrapingMinutes = 20)
        {
            File.WriteAllText(ConfigurationPath, string.Format(
                "<CLS_Configuration_Info><MaximumExecutionTimeOfTheMainProcess>{0}</MaximumExecutionTimeOfTheMainProcess>" +
                "<MaximumWebScrapingDownloadsPerDay>{1}</MaximumWebScrapingDownloadsPerDay>" +
                "<MaximumWebServiceDownloadsPerDay>{2}</MaximumWebServiceDownloadsPerDay>" +
                "<MaximumExecutionTimeOfWebScraping>{3}</MaximumExecutionTimeOfWebScraping></CLS_Configuration_Info>",
                mainProcessMinutes, webScrapingLimit, webServiceLimit, webScrapingMinutes));
        }

        /// <summary>
        /// Puts an invoice into SAT's Metadata.txt (issued by the company, or received by it) and,
        /// when SAT delivers it, its XML beside.
        /// </summary>
        protected void PublishAtSAT(string uuid, bool issued, DateTime date, bool active = true, bool delivered = true)
        {
            var path = Path.Combine(SATFolder, "Metadata.txt");
            // The header is written once per folder, because the SAT stub skips the first line.
            if (!File.Exists(path))
                File.WriteAllText(path, "Uuid~RfcEmisor~NombreEmisor~RfcReceptor~NombreReceptor~RfcPac~FechaEmision~FechaCertificacionSat~Monto~EfectoComprobante~Estatus~FechaCancelacion\n");
            // Issued invoices go from the company to a client, and received ones from a supplier
            // to the company.
            var issuer = issued ? CompanyRfc + "~" + CompanyName : "PRO020202CD2~Proveedor SA";
            var receiver = issued ? "CLI030303EF3~Cliente SA" : CompanyRfc + "~" + CompanyName;
            File.AppendAllText(path, string.Format("{0}~{1}~{2}~SAT970701NN3~{3:yyyy-MM-dd HH:mm:ss}~{3:yyyy-MM-dd HH:mm:ss}~1160.00~I~{4}~\n", uuid, issuer, receiver, date, active ? 1 : 0));
            // Without delivered no XML file exists, so the stub's GetXml finds nothing for this
            // UUID.
            if (delivered)
                File.WriteAllText(Path.Combine(SATFolder, uuid + ".xml"), "<cfdi:Comprobante UUID=\"" + uuid + "\" />");
        }

        /// <summary>
        /// Imports an invoice's metadata straight into the database, as a run before this one did.
        /// </summary>
        protected static void ImportMetadata(string uuid, bool issued, DateTime date, bool active = true)
        {
            // Only five columns are set; the rest take their table defaults.
            Execute(@"INSERT INTO Metadata (Uuid, RfcEmisor, RfcReceptor, FechaEmision, Estatus) VALUES (@p0, @p1, @p2, @p3, @p4)",
                uuid, issued ? CompanyRfc : "PRO020202CD2", issued ? "CLI030303EF3" : CompanyRfc, date, active ? 1 : 0);
        }

        /// <summary>
        /// The messages that the notification service wrote for a notification code.
        /// </summary>
        protected string[] Notices(string notificationCode)
        {
            // Files are matched by the code followed by an underscore, and each file's whole text
            // is one notice.
            return Directory.GetFiles(NotificationsFolder, notificationCode + "_*").Select(File.ReadAllText).ToArray();
        }
    }
}
