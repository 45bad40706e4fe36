/*
 * Calls each notification method of the business layer directly, feeding it period requests,
 * imported metadata or process log rows, then reads the message files written to the test's
 * folder. The checks pin exact table rows, counts and texts of each notice. They also check that
 * registering the default notifications a second time adds no rows.
 */
using CFDI.Draberex.Core.BusinessLayer.Notifications;
using CFDI.Draberex.Core.BusinessLayer.ProcessLogs;
using CFDI.Draberex.Core.BusinessLayer.WebService;
using CFDI.Draberex.Core.EntityObjects.Enums;
using System;
using System.Collections.Generic;
using Xunit;

namespace CFDI.Draberex.Core.Tests
{
    public class NotificationTests : DraberexTestBase
    {
        private readonly CLS_Notification_BAL Notification = new CLS_Notification_BAL();
        private readonly CLS_ProcessLog_BAL ProcessLog = new CLS_ProcessLog_BAL(string.Empty);
        /// <summary>
        /// xUnit makes a new instance per test, so each test logs under its own guid.
        /// </summary>
        private readonly string ProcessGuid = Guid.NewGuid().ToString();

        [Fact]
        public void VerifyDefaultNotifications_RunAgainRegistersEverythingOnce()
        {
            // The base class ran it once already.
            Notification.VerifyDefaultNotifications();

            // Each count matches a single registration, so the second call added nothing. That is
            // three processes of the module, one sender, one group, three templates and three
            // notifications, with three recipient rows that are the group.
            Assert.Equal(3, Count("SELECT count(*) FROM ProcesosModulos WHERE ModuleName = 'CFDIDraberex'"));
            Assert.Equal(1, Count("SELECT count(*) FROM Senders"));
            Assert.Equal(1, Count("SELECT count(*) FROM Groups"));
            Assert.Equal(3, Count("SELECT count(*) FROM EmailTemplates"));
            Assert.Equal(3, Count("SELECT count(*) FROM Notificaciones"));
            Assert.Equal(3, Count("SELECT count(*) FROM DestinatariosNotificacion d JOIN Groups g ON g.Clave = d.ReceiverCode"));
            // Two of the three template bodies contain no 'footer', and PostgreSQL's LIKE is
            // case-sensitive.
            Assert.Equal(2, Count("SELECT count(*) FROM EmailTemplates WHERE Body NOT LIKE '%footer%'"));
        }

        [Fact]
        public void InformationNotification_ListsEachPeriodRequest()
        {
            // The notification is given the id returned for the stored request.
            var requestId = new CLS_WebServiceProcesses_BAL(1, string.Empty).SaveSATRequest(new DateTime(2026, 3, 1), new DateTime(2026, 3, 2, 10, 15, 0), CompanyRfc, InvoiceType.Emited);

            Notification.DraberexInformationNotification(new List<int> { requestId });

            var notice = Assert.Single(Notices("DRABEREX_SENDING_PERIOD_REQUEST_INFORMATION"));
            // Dates render day-month-year on a 12-hour clock, so midnight shows as 12:00:00 AM and
            // 10:15 as 10:15:00 AM; Emited requests show as Emitido.
            Assert.Contains("<td>" + CompanyName + "</td><td>01-03-2026 12:00:00 AM</td><td>02-03-2026 10:15:00 AM</td><td>Emitido</td>", notice);
            Assert.Contains("Subject: Solicitud(es) enviada(s)", notice);
        }

        [Fact]
        public void ErrorNotification_CountsMissingInvoicesPerDayAndType()
        {
            var day = new DateTime(2026, 3, 1);
            // Two issued invoices on the first day at 09:00 and 23:00, and one received exactly at
            // the next midnight, which must land in the second day's row.
            ImportMetadata("b0000000-0000-0000-0000-000000000001", issued: true, day.AddHours(9));
            ImportMetadata("b0000000-0000-0000-0000-000000000002", issued: true, day.AddHours(23));
            ImportMetadata("b0000000-0000-0000-0000-000000000003", issued: false, day.AddDays(1));

            // The window spans two whole days, and the given error text is added to the notice.
            Notification.DraberexErrorNotification(day, day.AddDays(2), "sin conexión");

            var notice = Assert.Single(Notices("DRABEREX_DAILY_SQUARE_ERROR"));
            Assert.Contains("No se pudieron descargar 3 UUIDs.", notice);
            // Each day gets a row per type, running from midnight to 23:59:59, with its number of
            // missing UUIDs.
            Assert.Contains("<td>01-03-2026 12:00:00 AM</td><td>01-03-2026 11:59:59 PM</td><td>Emitidos</td><td>2</td>", notice);
            Assert.Contains("<td>02-03-2026 12:00:00 AM</td><td>02-03-2026 11:59:59 PM</td><td>Recibidos</td><td>1</td>", notice);
            Assert.Contains("Error(es): sin conexión", notice);
        }

        [Fact]
        public void ErrorNotification_FromTheLogsCollectsEachDistinctErrorOnce()
        {
            // An issued invoice inside the range the last log row carries, so there is something
            // missing to report.
            ImportMetadata("c0000000-0000-0000-0000-000000000001", issued: true, new DateTime(2026, 3, 1, 9, 0, 0));
            // Two identical error rows, one whose message is only ' = ', and one distinct error.
            ProcessLog.PushLog(ProcessGuid, "Paso", false, "Error al conectar: tiempo agotado", "", eLogType.Error);
            ProcessLog.PushLog(ProcessGuid, "Paso", false, "Error al conectar: tiempo agotado", "", eLogType.Error);
            ProcessLog.PushLog(ProcessGuid, "Paso", false, " = ", "", eLogType.Error);
            ProcessLog.PushLog(ProcessGuid, "Paso", false, "Sin respuesta", "", eLogType.Error);
            // A successful step whose data holds a start and an end time separated by ';'.
            ProcessLog.PushLog(ProcessGuid, "Enviando notificación de faltantes", true, "", "2026-03-01 00:00:00;2026-03-01 23:59:59");

            Notification.DraberexErrorNotification(ProcessGuid);

            var notice = Assert.Single(Notices("DRABEREX_DAILY_SQUARE_ERROR"));
            var nl = Environment.NewLine;
            // The expected lines each end with Environment.NewLine, list the repeated message
            // once, and carry nothing from ' = ' between them.
            Assert.Contains("Error(es): tiempo agotado" + nl + "Error al conectar: tiempo agotado" + nl + "Sin respuesta" + nl, notice);
        }

        [Fact]
        public void DataErrorNotification_SendsOneRowPerLoggedError()
        {
            // One successful step followed by two errors at the support level.
            ProcessLog.PushLog(ProcessGuid, "Iniciando proceso", true, "", "");
            ProcessLog.PushLog(ProcessGuid, "Error general", false, "No hay conexión con el SAT", "", eLogType.Error, eLogLevel.Support);
            ProcessLog.PushLog(ProcessGuid, "Error general", false, "Tiempo agotado", "", eLogType.Error, eLogLevel.Support);

            Notification.DraberexDataErrorNotification(ProcessGuid);

            var notice = Assert.Single(Notices("DRABEREX_PROCESS_ERRORS"));
            // The two support errors become adjacent rows in the order they were logged.
            Assert.Contains("<tr><td>No hay conexión con el SAT</td></tr><tr><td>Tiempo agotado</td></tr>", notice);
            Assert.Contains("El proceso no se pudo finalizar.", notice);
        }

        [Fact]
        public void Notifications_WithNothingToReportSendNothing()
        {
            // An empty id list and a guid with no log rows at all.
            Notification.DraberexInformationNotification(new List<int>());
            Notification.DraberexInformationNotification(ProcessGuid);
            Notification.DraberexErrorNotification(ProcessGuid);
            Notification.DraberexDataErrorNotification(ProcessGuid);

            Assert.Empty(Notices(string.Empty));
        }
    }
}
