/*
 * Runs one bounded pass that looks for a company's missing invoices in a recent date window and
 * tries to fetch them. It downloads emitted and received metadata, asks which invoices are still
 * missing, and then either fetches them by web scraping or web service, or files period requests.
 * Afterwards it re-checks what is still missing and sends notifications. ExecuteProcess starts
 * ExecuteDraberexProcess on a long-running task and polls until that task ends or a configured
 * number of minutes passes; the shared cancellation token then stops the worker at its next check.
 * Each step appends an outcome to ProcessResults, and later decisions, including the path taken
 * after a timeout, read that list back. All steps log under one process guid, and those log
 * entries are deleted at the end of each run.
 */
using CFDI.Draberex.Core.BusinessLayer.Configuration;
using CFDI.Draberex.Core.BusinessLayer.MissingInvoices;
using CFDI.Draberex.Core.BusinessLayer.Notifications;
using CFDI.Draberex.Core.BusinessLayer.ProcessLogs;
using CFDI.Draberex.Core.BusinessLayer.WebScraping;
using CFDI.Draberex.Core.BusinessLayer.WebService;
using CFDI.Draberex.Core.EntityObjects.MissingInvoices;
using CFDI.Draberex.Core.EntityObjects.ProcessLogs;
using CFDI.Draberex.Core.Global;
using NASA.PROCNASA.GLOBAL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CFDI.Draberex.Core.BusinessLayer.Classes
{
    /// <summary>
    /// Calls to ExecuteProcess on one instance must not overlap, because each call overwrites
    /// CancellationToken and clears ProcessResults when it ends.
    /// </summary>
    public class CLS_DraberexProcess_BAL
    {
        private readonly CLS_MissingInvoices_BAL MissingInvoicesBAL;
        private readonly CLS_WebScrapingProcesses_BAL WebScrapingProcessesBAL;
        private readonly CLS_WebServiceProcesses_BAL WebServiceProcessesBAL;
        private readonly CLS_ProcessLog_BAL ProcessLogBAL;
        private readonly CLS_Notification_BAL NotificationBAL;
        private readonly CLS_ScrapingControl_BAL ScrapingControlBAL;

        private int ProjectId { get; set; }
        private string ConnectionString { get; set; }
        private string ProcessGuid { get; set; }
        private CancellationToken CancellationToken { get; set; }
        /// <summary>
        /// Written by the worker task and read in ExecuteProcess's finally block after the worker
        /// has been waited for. Each entry pairs a step with a success flag, and one step can
        /// appear several times, such as the two DownloadingMetadata entries each run adds.
        /// </summary>
        private readonly List<CLS_TrackingProcess_Info> ProcessResults = new List<CLS_TrackingProcess_Info>();

        /// <summary>
        /// Number of whole days before today where the window starts, and it must be set before
        /// ExecuteProcess. With the default of 1 and a run at 14:30, the window runs from midnight
        /// of the previous day up to 14:30 today, about 38.5 hours.
        /// </summary>
        public int BackDays { get; set; } = 1;

        public CLS_DraberexProcess_BAL(string connectionString = "", int projectId = 0, string processGuid = "")
        {
            // Empty arguments fall back to configuration. A blank connection string uses
            // CONFIG.SystemConnectionString, a project id of zero or less uses CONFIG.ProjectCode
            // through Convert.ToInt32 (which throws if it cannot convert), and a blank guid gets a
            // new one, so ProcessGuid is not blank after construction.
            ConnectionString = string.IsNullOrWhiteSpace(connectionString) ? CONFIG.SystemConnectionString : connectionString;
            ProjectId = (projectId <= 0) ? Convert.ToInt32(CONFIG.ProjectCode) : projectId;
            ProcessGuid = string.IsNullOrWhiteSpace(processGuid) ? Guid.NewGuid().ToString() : processGuid;

            // The helpers all share the connection string chosen above; the scraping and web
            // service helpers also get the project id.
            WebScrapingProcessesBAL = new CLS_WebScrapingProcesses_BAL(ProjectId, ConnectionString);
            WebServiceProcessesBAL = new CLS_WebServiceProcesses_BAL(ProjectId, ConnectionString);
            ScrapingControlBAL = new CLS_ScrapingControl_BAL(ConnectionString);
            ProcessLogBAL = new CLS_ProcessLog_BAL(ConnectionString);
            MissingInvoicesBAL = new CLS_MissingInvoices_BAL(ConnectionString);
            NotificationBAL = new CLS_Notification_BAL();
        }

        /// <summary>
        /// Blocking entry point: it returns after the worker has finished, any timeout handling has
        /// run and cleanup is done. Exceptions in the try body are logged, not rethrown. The
        /// configuration, clock and company lookup before the try, and the calls inside finally,
        /// are not covered by its catch.
        /// </summary>
        public void ExecuteProcess()
        {
            // If LoadFromFile yields null the limit defaults to 30 minutes; the token source
            // cancels itself when that time elapses, with no explicit Cancel call.
            var MaximumTime = new CLS_Configuration_BAL().LoadFromFile()?.MaximumExecutionTimeOfTheMainProcess ?? 30;
            using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(MaximumTime)))
            {
                // Stored on the instance so ExecuteDraberexProcess can check it between steps
                // without taking it as a parameter.
                CancellationToken = cts.Token;

                var currentDate = Funciones.GetDateTimeNow();
                // startDate is midnight BackDays days back, while endDate keeps the current time
                // of day. Both are captured once, so the timeout handling in finally re-checks
                // exactly the same window as the worker.
                var startDate = currentDate.Date.AddDays(-BackDays);
                var endDate = currentDate;
                // Read once here and passed to every step that filters by the company's RFC.
                var companyRfc = WebScrapingProcessesBAL.GetCompanyInformation().Rfc;

                // taskCreated makes sure the worker is started only once; exit is set by the
                // worker after ExecuteDraberexProcess returns.
                var taskCreated = false;
                bool exit = false;
                Task worker = null;

                try
                {
                    // The calling thread polls without waiting or sleeping; the loop ends when the
                    // worker sets exit or the time limit cancels the token.
                    while (!CancellationToken.IsCancellationRequested)
                    {
                        // If the token is cancelled between the loop test and this call,
                        // OperationCanceledException is thrown and handled by the catch below,
                        // which logs it as a general error before finally runs.
                        CancellationToken.ThrowIfCancellationRequested();
                        if (exit)
                            break;

                        if (!taskCreated)
                        {
                            taskCreated = true;
                            // Passing the token means the task never starts if the limit has
                            // already passed. LongRunning asks the default scheduler for a
                            // dedicated thread, since the worker can block for minutes in
                            // downloads and one-minute retry sleeps.
                            worker = Task.Factory.StartNew(() =>
                            {
                                ExecuteDraberexProcess(startDate, endDate, companyRfc);
                                exit = true;
                            }, CancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached mainly when the polling loop throws on cancellation; the message
                    // goes to both the file log and the process log.
                    Funciones.Log("ExecuteProcess: " + ex.Message, "ExecuteProcess");
                    ProcessLogBAL.PushLog(ProcessGuid, "Error general", false, ex.Message, "", EntityObjects.Enums.eLogType.Error, EntityObjects.Enums.eLogLevel.Support);
                }
                finally
                {
                    // The worker stops at its next cancellation check. It is waited for, so that
                    // it no longer touches ProcessResults or the logs below. Cancellation means the
                    // time limit expired, and ProcessResults may hold only the steps completed so
                    // far.
                    if (worker != null)
                        Task.WaitAny(worker);

                    // True once the time limit has expired, even if the worker finished just
                    // before; a run that ends in time goes straight to cleanup.
                    if (CancellationToken.IsCancellationRequested)
                    {
                        var message = string.Format("El proceso fue detenido tras {0} minutos de ejecución.", MaximumTime);
                        Funciones.Log("ExecuteProcess: " + message, "ExecuteProcess");
                        ProcessResults.Add(new CLS_TrackingProcess_Info(EntityObjects.Enums.ProcessStep.AbortingExecution, false));
                        ProcessLogBAL.PushLog(ProcessGuid, "Error general", false, message, "", EntityObjects.Enums.eLogType.Error, EntityObjects.Enums.eLogLevel.Support);

                        // If the worker had not yet re-validated successfully, missing invoices
                        // are re-checked and notified here for the same window. If it had, the
                        // timeout came after that point and a data-error notification is sent
                        // instead. Either path can run minutes past the limit, because
                        // GetMissingInvoices and TryToSendNotification sleep between attempts
                        // without watching the token.
                        if (!ProcessResults.Any(x => x.Step == EntityObjects.Enums.ProcessStep.ValidatingMissingInvoices && x.Result))
                        {
                            ValidateMissings(ProcessGuid, startDate, endDate, companyRfc);
                        }
                        else
                        {
                            TryToSendNotification(ProcessGuid, EntityObjects.Enums.NotificationType.DataError);
                        }
                    }

                    // Runs whether or not the run timed out, so this guid's process log entries
                    // are removed at the end of each run.
                    ExecuteAdditionalProcesses(ProcessGuid);
                    // Cleared so a later ExecuteProcess call on the same instance starts with an
                    // empty list; ProcessGuid is kept, so later runs log under the same guid.
                    ProcessResults.Clear();
                }
            }
        }

        /// <summary>
        /// Worker body: runs the steps in a fixed order, checking the token before each major step,
        /// and records each outcome in ProcessResults. Exceptions from the steps, including
        /// cancellation, are caught at the end and recorded.
        /// </summary>
        private void ExecuteDraberexProcess(DateTime startDate, DateTime endDate, string companyRfc)
        {
            // The constructor already sets ProcessGuid, so the fallback matters only if it is
            // blank. The chosen guid is stored back so that ExecuteProcess logs and cleans up
            // under the same value.
            var processGuid = string.IsNullOrWhiteSpace(ProcessGuid) ? Guid.NewGuid().ToString() : ProcessGuid;

            if (string.IsNullOrWhiteSpace(ProcessGuid))
            {
                ProcessGuid = processGuid;
            }

            try
            {
                CancellationToken.ThrowIfCancellationRequested();

                var processStatus = false;
                // Attempt limits are read once per run and passed to CanDownloadByDownloadMethod
                // below, which decides whether each download method is still allowed.
                var maximumScrapingAttempts = WebScrapingProcessesBAL.GetWebScrapingLimit();
                var maximumWebServiceAttempts = WebServiceProcessesBAL.GetWebServiceLimit();

                ProcessLogBAL.PushLog(processGuid, "Iniciando proceso", true, "", "");
                ProcessResults.Add(new CLS_TrackingProcess_Info(EntityObjects.Enums.ProcessStep.InitializatingProcess, true));

                CancellationToken.ThrowIfCancellationRequested();

                // Emitted and received metadata are downloaded separately; a failure is logged and
                // recorded as a false DownloadingMetadata entry but does not stop the run.
                processStatus = DownloadMetadata(processGuid, startDate, endDate, EntityObjects.Enums.InvoiceType.Emited);
                ProcessResults.Add(new CLS_TrackingProcess_Info(EntityObjects.Enums.ProcessStep.DownloadingMetadata, processStatus));

                CancellationToken.ThrowIfCancellationRequested();

                processStatus = DownloadMetadata(processGuid, startDate, endDate, EntityObjects.Enums.InvoiceType.Received);
                ProcessResults.Add(new CLS_TrackingProcess_Info(EntityObjects.Enums.ProcessStep.DownloadingMetadata, processStatus));

                ProcessLogBAL.PushLog(processGuid, "Recuperando información de facturas faltantes", true, "", "");

                CancellationToken.ThrowIfCancellationRequested();

                // A null result means all three lookup attempts failed. It is recorded as a failed
                // step and then treated as an empty list, so no downloads follow.
                var missingInvoices = GetMissingInvoices(processGuid, startDate, endDate, companyRfc);
                ProcessResults.Add(new CLS_TrackingProcess_Info(EntityObjects.Enums.ProcessStep.GettingMissingInvoices, missingInvoices != null));
                if (missingInvoices == null)
                    missingInvoices = new List<CLS_MissingInvoice_Info>();

                // Web scraping has priority: when both methods are allowed, only scraping runs.
                // The web service runs only when scraping is not allowed, and period requests only
                // when neither is.
                var enabledWebScraping = ScrapingControlBAL.CanDownloadByDownloadMethod(ProjectId, EntityObjects.Enums.DownloadMethod.WebScraping, maximumScrapingAttempts);
                var enabledWebService = ScrapingControlBAL.CanDownloadByDownloadMethod(ProjectId, EntityObjects.Enums.DownloadMethod.WebService, maximumWebServiceAttempts);
                // With scraping, every missing invoice counts; otherwise only those whose Status
                // is true count, the same filter the web service branch uses. The period-request
                // branch resets this to false.
                var anyInvoiceToDownload = enabledWebScraping ? missingInvoices.Any() : missingInvoices.Any(x => x.Status);

                // Split by type because scraping and period requests handle emitted and received
                // invoices in separate calls.
                var emmitedInvoices = missingInvoices.FindAll(x => x.Type == CLS_MissingInvoice_Info.InvoiceType.Issued);
                var receivedInvoices = missingInvoices.FindAll(x => x.Type == CLS_MissingInvoice_Info.InvoiceType.Received);

                if (enabledWebScraping)
                {
                    if (emmitedInvoices.Any())
                    {
                        CancellationToken.ThrowIfCancellationRequested();

                        processStatus = DownloadMissingInvoicesByWebScraping(processGuid, startDate, endDate, emmitedInvoices, EntityObjects.Enums.InvoiceType.Emited);
                        ProcessResults.Add(new CLS_TrackingProcess_Info(EntityObjects.Enums.ProcessStep.DownloadingMissingInvoices, processStatus));
                    }

                    if (receivedInvoices.Any())
                    {
                        CancellationToken.ThrowIfCancellationRequested();

                        processStatus = DownloadMissingInvoicesByWebScraping(processGuid, startDate, endDate, receivedInvoices, EntityObjects.Enums.InvoiceType.Received);
                        ProcessResults.Add(new CLS_TrackingProcess_Info(EntityObjects.Enums.ProcessStep.DownloadingMissingInvoices, processStatus));
                    }

                    // Logs the attempt-limit error when no download step threw but some non-empty
                    // group has Downloaded false on every item. For example, 3 emitted invoices
                    // all still undownloaded after a successful call log the error, while 2 of 3
                    // downloaded do not. An empty group never triggers it.
                    var detectedErrorByScrapingAttempt = !ProcessResults.Any(x => x.Step == EntityObjects.Enums.ProcessStep.DownloadingMissingInvoices && !x.Result)
                                              && ((emmitedInvoices.Any() && emmitedInvoices.All(x => !x.Downloaded))
                                                  || (receivedInvoices.Any() && receivedInvoices.All(x => !x.Downloaded)));

                    if (detectedErrorByScrapingAttempt)
                    {
                        var message = "Se ha alcanzado el máximo de descargas por Web Scraping";
                        ProcessLogBAL.PushLog(processGuid, "Validando descargas por Web Scraping", false, message, "", EntityObjects.Enums.eLogType.Error, EntityObjects.Enums.eLogLevel.Support);
                    }

                    // Same rule with the TimeOut flag: logged when every invoice of a non-empty
                    // group has TimeOut set and no download step failed. Both checks can fire in
                    // one run.
                    var detectedErrorByScrapingTimeOut = !ProcessResults.Any(x => x.Step == EntityObjects.Enums.ProcessStep.DownloadingMissingInvoices && !x.Result)
                                              && ((emmitedInvoices.Any() && emmitedInvoices.All(x => x.TimeOut))
                                                  || (receivedInvoices.Any() && receivedInvoices.All(x => x.TimeOut)));

                    if (detectedErrorByScrapingTimeOut)
                    {
                        var message = "Se ha alcanzado el tiempo máximo de ejecución del proceso por Web Scraping";
                        ProcessLogBAL.PushLog(processGuid, "Validando descargas por Web Scraping", false, message, "", EntityObjects.Enums.eLogType.Error, EntityObjects.Enums.eLogLevel.Support);
                    }
                }
                else if (enabledWebService)
                {
                    // Only invoices with Status true are sent to the web service; the rest stay
                    // missing for this run.
                    var activeMissingInvoices = missingInvoices.FindAll(x => x.Status);
                    if (activeMissingInvoices.Any())
                    {
                        CancellationToken.ThrowIfCancellationRequested();

                        processStatus = DownloadMissingInvoicesByWebService(processGuid, startDate, endDate, activeMissingInvoices);
                        ProcessResults.Add(new CLS_TrackingProcess_Info(EntityObjects.Enums.ProcessStep.DownloadingMissingInvoices, processStatus));
                    }

                    // Logged when the web service call did not throw but none of the active
                    // invoices has Downloaded set; an empty active list never logs.
                    var detectedErrorByWebServiceAttempt = !ProcessResults.Any(x => x.Step == EntityObjects.Enums.ProcessStep.DownloadingMissingInvoices && !x.Result)
                                                        && activeMissingInvoices.Any()
                                                        && activeMissingInvoices.All(x => !x.Downloaded);

                    if (detectedErrorByWebServiceAttempt)
                    {
                        var message = "Se ha alcanzado el máximo de descargas por Web Service";
                        ProcessLogBAL.PushLog(processGuid, "Validando descargas por Web Service", false, message, "", EntityObjects.Enums.eLogType.Error, EntityObjects.Enums.eLogLevel.Support);
                    }

                    var detectedErrorByWebServiceTimeOut = !ProcessResults.Any(x => x.Step == EntityObjects.Enums.ProcessStep.DownloadingMissingInvoices && !x.Result)
                                                        && activeMissingInvoices.Any()
                                                        && activeMissingInvoices.All(x => x.TimeOut);

                    if (detectedErrorByWebServiceTimeOut)
                    {
                        var message = "Se ha alcanzado el tiempo máximo de ejecución del proceso por Web Service";
                        ProcessLogBAL.PushLog(processGuid, "Validando descargas por Web Service", false, message, "", EntityObjects.Enums.eLogType.Error, EntityObjects.Enums.eLogLevel.Support);
                    }
                }
                else
                {
                    // Period requests download nothing during this run, so the final re-validation
                    // below is skipped.
                    anyInvoiceToDownload = false;

                    var periodRequestCreated = 0;
                    // Collects distinct positive request ids: if both calls return the same id it
                    // is listed once, and a zero return is never added.
                    var setPeriodRequest = new List<int>();

                    ProcessLogBAL.PushLog(processGuid, "Enviando solicitudes por Web Service (Periodo)", true, "", "");

                    if (emmitedInvoices.Any())
                    {
                        CancellationToken.ThrowIfCancellationRequested();

                        // The request covers the whole window for each type that has missing
                        // invoices, not each invoice; a return above zero counts as created.
                        periodRequestCreated = SaveSATRequestByDemand(processGuid, companyRfc, startDate, endDate, EntityObjects.Enums.InvoiceType.Emited);
                        ProcessResults.Add(new CLS_TrackingProcess_Info(EntityObjects.Enums.ProcessStep.SendingPeriodRequests, periodRequestCreated > 0));

                        if (periodRequestCreated > 0 && !setPeriodRequest.Contains(periodRequestCreated))
                            setPeriodRequest.Add(periodRequestCreated);
                    }
                    if (receivedInvoices.Any())
                    {
                        CancellationToken.ThrowIfCancellationRequested();

                        periodRequestCreated = SaveSATRequestByDemand(processGuid, companyRfc, startDate, endDate, EntityObjects.Enums.InvoiceType.Received);
                        ProcessResults.Add(new CLS_TrackingProcess_Info(EntityObjects.Enums.ProcessStep.SendingPeriodRequests, periodRequestCreated > 0));

                        if (periodRequestCreated > 0 && !setPeriodRequest.Contains(periodRequestCreated))
                            setPeriodRequest.Add(periodRequestCreated);
                    }

                    if (setPeriodRequest.Any())
                    {
                        CancellationToken.ThrowIfCancellationRequested();

                        // The request ids go into the log detail joined by semicolons, so ids 15
                        // and 16 give "15;16". The information notification is sent afterwards.
                        ProcessLogBAL.PushLog(processGuid, "Enviando notificación de solicitudes enviadas", true, "", string.Join(";", setPeriodRequest));

                        processStatus = TryToSendNotification(processGuid, EntityObjects.Enums.NotificationType.Information);
                        ProcessResults.Add(new CLS_TrackingProcess_Info(EntityObjects.Enums.ProcessStep.SendingNotifications, processStatus));
                    }

                    // Logged if either request attempt returned zero, even when the other one
                    // succeeded.
                    if (ProcessResults.Any(x => x.Step == EntityObjects.Enums.ProcessStep.SendingPeriodRequests && !x.Result))
                    {
                        var message = "No se pudieron crear todas las solicitudes por período";
                        ProcessLogBAL.PushLog(processGuid, "Validando solicitudes por periodo", false, message, "", EntityObjects.Enums.eLogType.Error, EntityObjects.Enums.eLogLevel.Support);
                    }
                }

                // Re-queries the missing list after a download attempt and notifies for any
                // invoices still missing; skipped when there was nothing to download.
                if (anyInvoiceToDownload)
                {
                    CancellationToken.ThrowIfCancellationRequested();

                    ValidateMissings(processGuid, startDate, endDate, companyRfc);
                }

                ProcessLogBAL.PushLog(processGuid, "Finalizando proceso", true, "", "");

                // The outcome is judged from the stored log, not from ProcessResults: any entry
                // with an error message counts, except the notification retry message. That text
                // must match the one pushed in TryToSendNotification, ignoring case, so
                // notification failures, retried or not, do not mark the run as failed.
                var anyErrorLogged = ProcessLogBAL.GetLogsByProcessGuidAsList(processGuid).Any(x => !string.IsNullOrWhiteSpace(x.ErrorMessage) && !x.DescriptionStep.Equals("Error al enviar la notificación, reintento en 1 minuto.", StringComparison.OrdinalIgnoreCase));

                ProcessResults.Add(new CLS_TrackingProcess_Info(EntityObjects.Enums.ProcessStep.FinishingProcess, !anyErrorLogged));

                var messageStep = anyErrorLogged ? "El proceso finalizó pero se presentaron uno o varios errores, favor de revisar los logs para obtener más información" : "Proceso finalizado correctamente";
                ProcessLogBAL.PushLog(processGuid, messageStep, true, "", "");
            }
            catch (Exception ex)
            {
                // Also reached when ThrowIfCancellationRequested fires between steps, so a timeout
                // is recorded here as well as in ExecuteProcess.
                ProcessResults.Add(new CLS_TrackingProcess_Info(EntityObjects.Enums.ProcessStep.CatchingUncaughedException, false));
                ProcessLogBAL.PushLog(processGuid, "Error general", false, ex.Message, "", EntityObjects.Enums.eLogType.Error, EntityObjects.Enums.eLogLevel.Support);
            }
        }

        /// <summary>
        /// Returns true when the import call completes and false when it throws. The count it
        /// returned, or 0 after a failure, goes to the file log either way.
        /// </summary>
        private bool DownloadMetadata(string processGuid, DateTime startDate, DateTime endDate, EntityObjects.Enums.InvoiceType invoiceType)
        {
            int total = 0;
            var invoiceTypeAsString = invoiceType == EntityObjects.Enums.InvoiceType.Emited ? "emitidos" : "recibidos";

            ProcessLogBAL.PushLog(processGuid, "Descargando metadatos " + invoiceTypeAsString, true, "", "");

            try
            {
                total = WebScrapingProcessesBAL.DownloadAndImportMetadata(startDate, endDate, invoiceType);
                return true;
            }
            catch (Exception ex)
            {
                ProcessLogBAL.PushLog(processGuid, "Error al descargar los metadatos " + invoiceTypeAsString, false, ex.Message, "", EntityObjects.Enums.eLogType.Error, EntityObjects.Enums.eLogLevel.Support);
                return false;
            }
            finally
            {
                Funciones.Log(string.Format("Metadatos {0} encontrados e importados del {1:s} al {2:s} (General): {3}", invoiceTypeAsString, startDate, endDate, total), "ExecuteProcess");
            }
        }

        /// <summary>
        /// Tries up to 3 times and returns the first list obtained, or null once all 3 attempts
        /// throw. Each failure logs and then sleeps one minute without watching the cancellation
        /// token, so three failures add about three minutes.
        /// </summary>
        private List<CLS_MissingInvoice_Info> GetMissingInvoices(string processGuid, DateTime startDate, DateTime endDate, string companyRfc)
        {
            int retries = 3;
            List<CLS_MissingInvoice_Info> missingInvoices = null;

            while (retries > 0)
            {
                try
                {
                    missingInvoices = MissingInvoicesBAL.GetAllMissingInvoices(startDate, endDate, companyRfc);
                }
                catch (Exception ex)
                {
                    retries--;
                    ProcessLogBAL.PushLog(processGuid, "Error al recuperar los comprobantes faltantes, reintento en 1 minuto.", false, ex.Message, "", EntityObjects.Enums.eLogType.Error, EntityObjects.Enums.eLogLevel.Support);
                    Thread.Sleep(1 * 60 * 1000);
                    continue;
                }

                break;
            }

            // Per-type counts go to the file log only when the lookup succeeded.
            if (missingInvoices != null)
            {
                Funciones.Log(string.Format("Comprobantes emitidos faltantes del {0:s} al {1:s}: {2}", startDate, endDate, missingInvoices.FindAll(x => x.Type == CLS_MissingInvoice_Info.InvoiceType.Issued).Count), "ExecuteProcess");

                Funciones.Log(string.Format("Comprobantes recibidos faltantes del {0:s} al {1:s}: {2}", startDate, endDate, missingInvoices.FindAll(x => x.Type == CLS_MissingInvoice_Info.InvoiceType.Received).Count), "ExecuteProcess");
            }

            return missingInvoices;
        }

        /// <summary>
        /// Returns true when the scraping call completes and false when it throws; the error is
        /// pushed to the process log, not rethrown.
        /// </summary>
        private bool DownloadMissingInvoicesByWebScraping(string processGuid,
                                                          DateTime startDate,
                                                          DateTime endDate,
                                                          List<CLS_MissingInvoice_Info> missingInvoices,
                                                          EntityObjects.Enums.InvoiceType invoiceType)
        {
            int total = 0;
            var invoiceTypeAsString = invoiceType == EntityObjects.Enums.InvoiceType.Emited ? "emitidos" : "recibidos";

            ProcessLogBAL.PushLog(processGuid, "Descargando " + invoiceTypeAsString + " faltantes por Web Scraping", true, "", "");

            try
            {
                // The scraping helper is created once in the constructor, so this run's guid is
                // handed to it before each call.
                WebScrapingProcessesBAL.ProcessGuid = processGuid;

                total = WebScrapingProcessesBAL.ProcessUUIDsByWebScraping(missingInvoices, startDate, endDate, invoiceType);
                return true;
            }
            catch (Exception ex)
            {
                ProcessLogBAL.PushLog(processGuid, "Error al descargar los " + invoiceTypeAsString + " faltantes", false, ex.Message, "", EntityObjects.Enums.eLogType.Error, EntityObjects.Enums.eLogLevel.Support);
                return false;
            }
            finally
            {
                // Both counts are logged even after a failure, in which case the downloaded count
                // is 0.
                Funciones.Log(string.Format("Comprobantes {0} del {1:s} al {2:s} a descargar (Web Scraping): {3}", invoiceTypeAsString, startDate, endDate, missingInvoices.Count), "ExecuteProcess");
                Funciones.Log(string.Format("Comprobantes {0} del {1:s} al {2:s} descargados e importados (Web Scraping): {3}", invoiceTypeAsString, startDate, endDate, total), "ExecuteProcess");
            }
        }

        /// <summary>
        /// Same pattern as the scraping variant but with one call for both invoice types; true on
        /// completion, false after a logged exception.
        /// </summary>
        private bool DownloadMissingInvoicesByWebService(string processGuid, DateTime startDate, DateTime endDate, List<CLS_MissingInvoice_Info> missingInvoices)
        {
            int total = 0;
            ProcessLogBAL.PushLog(processGuid, "Descargando facturas faltantes por Web Service (UUIDs)", true, "", "");

            try
            {
                WebServiceProcessesBAL.ProcessGuid = processGuid;

                total = WebServiceProcessesBAL.ProcessUUIDsByWebService(missingInvoices, startDate, endDate);
                return true;
            }
            catch (Exception ex)
            {
                ProcessLogBAL.PushLog(processGuid, "Error al descargar las facturas faltantes por Web Service", false, ex.Message, "", EntityObjects.Enums.eLogType.Error, EntityObjects.Enums.eLogLevel.Support);
                return false;
            }
            finally
            {
                Funciones.Log(string.Format("Comprobantes del {0:s} al {1:s} a descargar (Web Service): {2}", startDate, endDate, missingInvoices.Count), "ExecuteProcess");
                Funciones.Log(string.Format("Comprobantes del {0:s} al {1:s} descargados e importados (Web Service): {2}", startDate, endDate, total), "ExecuteProcess");
            }
        }

        /// <summary>
        /// Returns SaveSATRequest's value, which callers treat as a request id when it is above
        /// zero; any exception is logged and turned into 0.
        /// </summary>
        private int SaveSATRequestByDemand(string processGuid, string companyRfc, DateTime startDate, DateTime endDate, EntityObjects.Enums.InvoiceType invoiceType)
        {
            var invoiceTypeAsString = invoiceType == EntityObjects.Enums.InvoiceType.Emited ? "emitidos" : "recibidos";
            ProcessLogBAL.PushLog(processGuid, "Enviando solicitud de " + invoiceTypeAsString, true, "", "");

            try
            {
                return WebServiceProcessesBAL.SaveSATRequest(startDate, endDate, companyRfc, invoiceType);
            }
            catch (Exception ex)
            {
                ProcessLogBAL.PushLog(processGuid, "Error al tratar de guardar la solicitud de " + invoiceTypeAsString, false, ex.Message, "", EntityObjects.Enums.eLogType.Error, EntityObjects.Enums.eLogLevel.Support);
                return 0;
            }
        }

        /// <summary>
        /// Sends one notification in up to 3 attempts and returns whether an attempt finished
        /// without throwing. It pauses one minute after each failure, including the last. The retry
        /// message it pushes is the one ExecuteDraberexProcess leaves out when judging the run.
        /// </summary>
        private bool TryToSendNotification(string processGuid, EntityObjects.Enums.NotificationType notificationType)
        {
            int retries = 3;
            bool failed = false;

            while (retries > 0)
            {
                try
                {
                    // A notification type without a case here sends nothing, yet still counts as
                    // success.
                    switch (notificationType)
                    {
                        case EntityObjects.Enums.NotificationType.DataError:
                            NotificationBAL.DraberexDataErrorNotification(processGuid);
                            break;
                        // SquareError is the type ValidateMissings sends when invoices remain
                        // missing.
                        case EntityObjects.Enums.NotificationType.SquareError:
                            NotificationBAL.DraberexErrorNotification(processGuid);
                            break;
                        case EntityObjects.Enums.NotificationType.Information:
                            NotificationBAL.DraberexInformationNotification(processGuid);
                            break;
                    }

                    // The method returns !failed, so it returns true on success and false once all
                    // three attempts have thrown.
                    failed = false;
                }
                catch (Exception ex)
                {
                    failed = true;
                    retries--;
                    ProcessLogBAL.PushLog(processGuid, "Error al enviar la notificación, reintento en 1 minuto.", false, ex.Message, "", EntityObjects.Enums.eLogType.Error, EntityObjects.Enums.eLogLevel.Support);
                    Thread.Sleep(1 * 60 * 1000);
                    continue;
                }

                break;
            }

            return !failed;
        }

        /// <summary>
        /// Re-runs the missing-invoice lookup for the window and records its success as
        /// ValidatingMissingInvoices, which ExecuteProcess reads after a timeout to avoid
        /// validating twice. If any invoices remain, it logs the window and sends a SquareError
        /// notification.
        /// </summary>
        private void ValidateMissings(string processGuid, DateTime startDate, DateTime endDate, string companyRfc)
        {
            ProcessLogBAL.PushLog(processGuid, "Validando UUIDs Faltantes", true, "", "");
            var missingInvoices = GetMissingInvoices(processGuid, startDate, endDate, companyRfc);
            ProcessResults.Add(new CLS_TrackingProcess_Info(EntityObjects.Enums.ProcessStep.ValidatingMissingInvoices, missingInvoices != null));

            if (missingInvoices == null)
                missingInvoices = new List<CLS_MissingInvoice_Info>();

            if (missingInvoices.Any())
            {
                var startDateAsString = string.Format("{0:yyyy-MM-dd HH:mm:ss}", startDate);
                // The log detail holds start and end as "yyyy-MM-dd HH:mm:ss" joined by a
                // semicolon; only the end passes through Funciones.GetFlatEndDate first.
                var endDateAsString = string.Format("{0:yyyy-MM-dd HH:mm:ss}", Funciones.GetFlatEndDate(endDate));

                ProcessLogBAL.PushLog(processGuid, "Enviando notificación de faltantes", true, "", startDateAsString + ";" + endDateAsString);
                var processStatus = TryToSendNotification(processGuid, EntityObjects.Enums.NotificationType.SquareError);

                ProcessResults.Add(new CLS_TrackingProcess_Info(EntityObjects.Enums.ProcessStep.SendingNotifications, processStatus));
            }
        }

        /// <summary>
        /// Cleanup after every run: removes this run's process log entries and the scraping-control
        /// history older than the current month.
        /// </summary>
        private void ExecuteAdditionalProcesses(string processGuid)
        {
            try
            {
                ProcessLogBAL.DeleteLogsByProcessGuid(processGuid);

                var currentDate = Funciones.GetDateTimeNow();
                // Midnight on the first day of the current month minus one second, giving 23:59:59
                // on the last day of the previous month; in January this falls in December of the
                // previous year.
                var lastSecondOfLastMonth = new DateTime(currentDate.Year, currentDate.Month, 1, 0, 0, 0).AddSeconds(-1);
                ScrapingControlBAL.DeleteHistoricalRegisters(lastSecondOfLastMonth);
            }
            catch (Exception ex)
            {
                // Failures go only to the file log and are not rethrown, so ExecuteProcess still
                // goes on to clear ProcessResults.
                Funciones.Log(processGuid + ": " + ex.Message, "ExecuteProcess");
            }
        }
    }
}
