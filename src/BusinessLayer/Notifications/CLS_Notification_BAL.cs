/*
 * Sets up and sends email notices about a module's processes. VerifyDefaultNotifications makes
 * sure that a default sender, three process rows, a default receiver group, three email templates
 * and three notification definitions exist. Each public send method reads the logs of one process
 * run by its GUID, turns the data into rows of DetData fields, and hands them to
 * CLS_Notifications_BAL inside a StartProcess/EndProcess pair keyed by one of the three process
 * codes. The field lists stored at setup name the same DetData columns that the send methods fill,
 * and they use the same process codes.
 */
using CFDI.Draberex.Core.BusinessLayer.MissingInvoices;
using CFDI.Draberex.Core.BusinessLayer.ProcessLogs;
using CFDI.Draberex.Core.EntityObjects.ProcessLogs;
using CFDI.Draberex.Core.Global;
using NASA.CONSOFT.CFDI.CORE.BusinessLayer.Global;
using NASA.CONSOFT.CFDI.CORE.Classes;
using NASA.CONSOFT.CFDI.CORE.Global;
using NASA.CONSOFT.CoreFoundation.Common.BusinessLayer;
using NASA.CONSOFT.CoreFoundation.eBook.BusinessLayer;
using NASA.CONSOFT.CoreFoundation.eBook.BusinessLayer.InternalBooks;
using NASA.CONSOFT.CoreFoundation.eBook.EntityObjects.InternalBooks;
using NASA.CONSOFT.CoreFoundation.eBOOK.BusinessLayer.DefaultBooks;
using NASA.CONSOFT.CoreFoundation.eBOOK.EntityObjects.DefaultBooks;
using NASA.CONSOFT.Satelites.AuditaNET.Core.BusinessLayer.SATWSProcess;
using NASA.PROCNASA.BusinessLayer;
using NASA.PROCNASA.Classes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace CFDI.Draberex.Core.BusinessLayer.Notifications
{
    /// <summary>
    /// Holds one instance of each setup business object, created in the constructor and shared by
    /// the setup methods; the send methods create their own CLS_Notifications_BAL on each call
    /// instead.
    /// </summary>
    public class CLS_Notification_BAL
    {
        public CLS_Notification_BAL()
        {
            ProcesoModuloBAL = new CLS_ProcesoModulo_BAL();
            EmailTemplateBAL = new CLS_EmailTemplate();
            NotificacionBAL = new CLS_Notificacion_BAL();
            NotificationsBAL = new CLS_Notifications_BAL();
            SenderBAL = new CLS_Sender_BAL();
        }

        /// <summary>
        /// Saves a sender only when its code is not yet stored; an existing sender keeps its stored
        /// email and description, so changing the arguments here does not update it.
        /// </summary>
        private void CreateSender(string code, string email, string description)
        {
            CLS_Sender_Info sender = new CLS_Sender_Info();
            sender.Code = code;
            sender.Email = email;
            sender.Description = description;
            if (!SenderBAL.SenderExists(code)) SenderBAL.Save(sender);
        }

        /// <summary>
        /// Sends to the group named by DefaultNotificationGroup, the same code that
        /// CreateGroupDefault looks up and inserts.
        /// </summary>
        private void CreateNotification(CLS_Notificacion_Info notificationInfo, List<CLS_Notifications_BAL.CLS_Field_Info> jsonList)
        {
            CreateNotification(notificationInfo, jsonList, Core.Properties.Resources.DefaultNotificationGroup);
        }

        /// <summary>
        /// Builds a notification definition with one group receiver and saves it only when its code
        /// is new. An existing notification is never overwritten, so later edits to its fields,
        /// sender or template name here reach only databases where the code was never saved.
        /// </summary>
        private void CreateNotification(CLS_Notificacion_Info notificationInfo, List<CLS_Notifications_BAL.CLS_Field_Info> jsonList, string receiverCode)
        {
            // The field list is stored as JSON text; a null or empty list leaves
            // TableFieldsdetails as it already was on the object.
            if (jsonList != null && jsonList.Count > 0) notificationInfo.TableFieldsdetails = CLS_Json.SerializeObject(jsonList);
            CLS_DestinatariosNotificacion_Info receiver = new CLS_DestinatariosNotificacion_Info()
            {
                NotificationCode = notificationInfo.NotificationCode,
                ReceiverCode = receiverCode,
                ReceiverName = "Grupo para el envío de notificaciones",
                ReceiverType = CLS_DestinatariosNotificacion_Info.eReceiverType.Group
            };

            // Replaces any receivers already set on the object, so each notification made here
            // targets exactly this one group.
            notificationInfo.Destinatarios = new List<CLS_DestinatariosNotificacion_Info> { receiver };
            if (!NotificacionBAL.NotificationExists(notificationInfo.NotificationCode)) NotificationsBAL.SaveNotificationWithOutTransaction(notificationInfo);
        }

        public void VerifyDefaultNotifications()
        {
            // The same resource value is passed as both the sender code and its email, so the
            // stored sender has the same string in both fields.
            CreateSender(Core.Properties.Resources.DefaultNotificationSender, Core.Properties.Resources.DefaultNotificationSender, "Default Sender");

            // Loads the module's process rows; rows added below exist only in memory until the
            // single Update call after all three checks.
            CLS_BookDataset procesosModulosDataset = new CLS_BookDataset("ProcesosModulos", "num_doc > 0 and ModuleName = '" + ModuleName + "'");
            //PROCESO PARA VALIDAR ERRORES EN EL PROCESO DE CUADRE POR UUID
            if (procesosModulosDataset.HeaderTable.Select("[Code] = 'DRABEREX_ERROR_NOTIFICATION'").Length == 0)
            {
                // Each block adds a row only when no loaded row has its code, so running setup
                // again does not duplicate rows; these three codes are the ProcessCode values used
                // by the notifications and by the send methods.
                var procesoModulo = procesosModulosDataset.HeaderTable.NewRow();
                procesoModulo["ModuleName"] = ModuleName;
                procesoModulo["Name"] = "Errores en el proceso de cuadre por UUID";
                procesoModulo["Code"] = "DRABEREX_ERROR_NOTIFICATION";
                procesoModulo["Description"] = "Proceso para verificar errores en el proceso de cuadre por UUID";
                procesosModulosDataset.HeaderTable.Rows.Add(procesoModulo);
            }

            if (procesosModulosDataset.HeaderTable.Select("[Code] = 'DRABEREX_INFORMATION_NOTIFICATION'").Length == 0)
            {
                var procesoModulo = procesosModulosDataset.HeaderTable.NewRow();
                procesoModulo["ModuleName"] = ModuleName;
                procesoModulo["Name"] = "Envío de solicitudes por periodo";
                procesoModulo["Code"] = "DRABEREX_INFORMATION_NOTIFICATION";
                procesoModulo["Description"] = "Proceso para verificar envío de solicitudes por periodo";
                procesosModulosDataset.HeaderTable.Rows.Add(procesoModulo);
            }

            //PROCESO PARA VALIDAR (ERRORES GENERALES DEL PROCESO)
            if (procesosModulosDataset.HeaderTable.Select("[Code] = 'DRABEREX_GENERAL_ERROR_NOTIFICATION'").Length == 0)
            {
                var procesoModulo = procesosModulosDataset.HeaderTable.NewRow();
                procesoModulo["ModuleName"] = ModuleName;
                procesoModulo["Name"] = "Errores en el proceso (General)";
                procesoModulo["Code"] = "DRABEREX_GENERAL_ERROR_NOTIFICATION";
                procesoModulo["Description"] = "Proceso para verificar errores en el proceso (General)";
                procesosModulosDataset.HeaderTable.Rows.Add(procesoModulo);
            }

            // Writes every new row in one call, after all three checks have run.
            procesosModulosDataset.Update();

            // The group is ensured before the notification definitions that name it as receiver
            // are saved. CreateGroupDefault rethrows its failures, so a failure here stops setup
            // before any template or notification is written.
            CreateGroupDefault();

            VerifyNotificationResources();
        }

        /// <summary>
        /// For each of the three notices, saves an email template and then a notification that
        /// points to it by name. Templates are looked up by name and overwritten on every run,
        /// while notifications are only inserted when missing, so template text changes reach
        /// existing installs but notification changes do not.
        /// </summary>
        private void VerifyNotificationResources()
        {
            #region ERRORES DE CUADRE POR UUID
            // The lookup name and the Name assigned next are the same literal, so later runs load
            // and update this same template rather than filling a new object.
            CLS_EmailTemplateInfo emailTemplate = EmailTemplateBAL.GetEmailTemplate("Errores en proceso de cuadre por UUID") ?? new CLS_EmailTemplateInfo();
            emailTemplate.Name = "Errores en proceso de cuadre por UUID";
            emailTemplate.DisplayName = "Notificación de errores de cuadre por UUID";
            emailTemplate.EmailSender = Core.Properties.Resources.DefaultNotificationSender;
            emailTemplate.Subject = "Errores en proceso de cuadre por UUID";
            // This body keeps a [DATA0] placeholder where the footer placeholder was; the error
            // notice sets Data0 to the collected error text.
            emailTemplate.Body = Core.Properties.Resources.BASIC_MAIL_TEMPLATE.Replace("[FOOTER]", "[DATA0]");
            emailTemplate.SendViaConsoftWebService = false;
            EmailTemplateBAL.Save(emailTemplate);

            // Five columns in order, matching the rows built by the date-range
            // DraberexErrorNotification: company, day start, day end, Emitidos or Recibidos, and
            // the missing count.
            List<CLS_Notifications_BAL.CLS_Field_Info> jsonList = new List<CLS_Notifications_BAL.CLS_Field_Info>();
            jsonList.Add(new CLS_Notifications_BAL.CLS_Field_Info() { FieldName = "DetData0", Description = "Empresa", Order = 1 });
            jsonList.Add(new CLS_Notifications_BAL.CLS_Field_Info() { FieldName = "DetData1", Description = "Fecha Inicial", Order = 2 });
            jsonList.Add(new CLS_Notifications_BAL.CLS_Field_Info() { FieldName = "DetData2", Description = "Fecha Final", Order = 3 });
            jsonList.Add(new CLS_Notifications_BAL.CLS_Field_Info() { FieldName = "DetData3", Description = "Tipo de Comprobante", Order = 4 });
            jsonList.Add(new CLS_Notifications_BAL.CLS_Field_Info() { FieldName = "DetData4", Description = "Comprobantes Faltantes", Order = 5 });

            CLS_Notificacion_Info notificacionInfo = new CLS_Notificacion_Info();
            notificacionInfo.NotificationCode = "DRABEREX_DAILY_SQUARE_ERROR";
            notificacionInfo.ProcessCode = "DRABEREX_ERROR_NOTIFICATION";
            notificacionInfo.Description = "Notificación de errores en el proceso de cuadre por UUID";
            notificacionInfo.SendingMethod = CLS_Notificacion_Info.eSendingMethod.ConsoftWebService;
            notificacionInfo.Sender = Core.Properties.Resources.DefaultNotificationSender;
            notificacionInfo.EmailTemplateName = emailTemplate.Name;
            // Names DetData0, the company name, as the grouping field for the rows.
            notificacionInfo.GroupFieldDetails = "DetData0";
            CreateNotification(notificacionInfo, jsonList);
            #endregion

            #region INFORMACIÓN DE ENVÍO DE SOLICITUDES POR PERIODO
            emailTemplate = EmailTemplateBAL.GetEmailTemplate("Envío de solicitud(es) por período") ?? new CLS_EmailTemplateInfo();
            emailTemplate.Name = "Envío de solicitud(es) por período";
            emailTemplate.DisplayName = "Notificación de envío de solicitud(es) por período";
            emailTemplate.EmailSender = Core.Properties.Resources.DefaultNotificationSender;
            emailTemplate.Subject = "Solicitud(es) enviada(s)";
            // Unlike the first template, this body drops the element with id footer entirely, so
            // it has no [DATA0] placeholder.
            emailTemplate.Body = Core.BusinessLayer.Helpers.HtmlHelper.RemoveNodeById(Core.Properties.Resources.BASIC_MAIL_TEMPLATE, "footer") ;
            emailTemplate.SendViaConsoftWebService = false;
            EmailTemplateBAL.Save(emailTemplate);

            // Four columns matching the rows built by the id-list DraberexInformationNotification;
            // there is no count column because each row stands for one request.
            jsonList = new List<CLS_Notifications_BAL.CLS_Field_Info>();
            jsonList.Add(new CLS_Notifications_BAL.CLS_Field_Info() { FieldName = "DetData0", Description = "Empresa", Order = 1 });
            jsonList.Add(new CLS_Notifications_BAL.CLS_Field_Info() { FieldName = "DetData1", Description = "Fecha Inicial", Order = 2 });
            jsonList.Add(new CLS_Notifications_BAL.CLS_Field_Info() { FieldName = "DetData2", Description = "Fecha Final", Order = 3});
            jsonList.Add(new CLS_Notifications_BAL.CLS_Field_Info() { FieldName = "DetData3", Description = "Tipo de Comprobante", Order = 4 });

            notificacionInfo = new CLS_Notificacion_Info();
            notificacionInfo.NotificationCode = "DRABEREX_SENDING_PERIOD_REQUEST_INFORMATION";
            notificacionInfo.ProcessCode = "DRABEREX_INFORMATION_NOTIFICATION";
            notificacionInfo.Description = "Notificación de envío de solicitud(es) por período";
            notificacionInfo.SendingMethod = CLS_Notificacion_Info.eSendingMethod.ConsoftWebService;
            notificacionInfo.Sender = Core.Properties.Resources.DefaultNotificationSender;
            notificacionInfo.EmailTemplateName = emailTemplate.Name;
            notificacionInfo.GroupFieldDetails = "DetData0";
            CreateNotification(notificacionInfo, jsonList);
            #endregion

            #region ERRORES GENERALES DEL PROCESO
            emailTemplate = EmailTemplateBAL.GetEmailTemplate("Errores generales del proceso") ?? new CLS_EmailTemplateInfo();
            emailTemplate.Name = "Errores generales del proceso";
            emailTemplate.DisplayName = "Notificación de errores generales del proceso";
            emailTemplate.EmailSender = Core.Properties.Resources.DefaultNotificationSender;
            emailTemplate.Subject = "No se pudo completar el proceso";
            emailTemplate.Body = Core.BusinessLayer.Helpers.HtmlHelper.RemoveNodeById(Core.Properties.Resources.BASIC_MAIL_TEMPLATE, "footer") ;
            emailTemplate.SendViaConsoftWebService = false;
            EmailTemplateBAL.Save(emailTemplate);

            jsonList = new List<CLS_Notifications_BAL.CLS_Field_Info>();
            // A single column, filled by DraberexDataErrorNotification with one error message per
            // row.
            jsonList.Add(new CLS_Notifications_BAL.CLS_Field_Info() { FieldName = "DetData0", Description = "Error(es)", Order = 1 });

            notificacionInfo = new CLS_Notificacion_Info();
            notificacionInfo.NotificationCode = "DRABEREX_PROCESS_ERRORS";
            notificacionInfo.ProcessCode = "DRABEREX_GENERAL_ERROR_NOTIFICATION";
            notificacionInfo.Description = "Notificación de errores generales del proceso";
            notificacionInfo.SendingMethod = CLS_Notificacion_Info.eSendingMethod.ConsoftWebService;
            notificacionInfo.Sender = Core.Properties.Resources.DefaultNotificationSender;
            notificacionInfo.EmailTemplateName = emailTemplate.Name;
            // Sets the literal "NINGUNO" here, in place of a DetData field name.
            notificacionInfo.GroupFieldDetails = "NINGUNO";
            CreateNotification(notificacionInfo, jsonList);
            #endregion
        }

        /// <summary>
        /// Sends the request notice for the ids found in the most recent non-blank AdditionalData
        /// of a process run. This overload has no try/catch, so a failed log read or a non-numeric
        /// id reaches the caller.
        /// </summary>
        public void DraberexInformationNotification(string processGuid)
        {
            var processLogBAL = new CLS_ProcessLog_BAL(string.Empty);
            var informationLogs = processLogBAL.GetLogsByProcessGuidAsList(processGuid);

            // Returns quietly when no log has AdditionalData, so no notice is started for runs
            // that recorded no ids.
            if (informationLogs == null || !informationLogs.Any() || !informationLogs.Any(x => !string.IsNullOrWhiteSpace(x.AdditionalData)))
                return;

            // LastOrDefault cannot give null here, because the check above guarantees at least one
            // match; the last match in list order wins.
            var data = informationLogs.LastOrDefault(x => !string.IsNullOrWhiteSpace(x.AdditionalData)).AdditionalData;
            // Splits on commas or semicolons and trims each piece; for example, "12, 15;20" gives
            // 12, 15 and 20. Convert.ToInt32 throws FormatException on any piece that is not a
            // whole number.
            var ids = data.Split(new string[] { ",", ";", ", ", "; " }, StringSplitOptions.RemoveEmptyEntries).Select(x => Convert.ToInt32(x.Trim())).ToList();
            DraberexInformationNotification(ids);
        }

        /// <summary>
        /// Builds one row per request id and sends the rows under
        /// DRABEREX_INFORMATION_NOTIFICATION; exceptions inside the body are logged, not rethrown.
        /// </summary>
        public void DraberexInformationNotification(List<int> ids)
        {
            try
            {
                if (ids == null || !ids.Any())
                    return;

                CLS_Notifications_BAL _notifications = new CLS_Notifications_BAL();
                // StartProcess runs before any data is read; only EndProcess with this same start
                // object finishes the notice, and every early return below skips it.
                CLS_StartProcess_Info startProcess = _notifications.StartProcess();
                CLS_ResultadoProceso_Info resultProcess = new CLS_ResultadoProceso_Info("DRABEREX_INFORMATION_NOTIFICATION");
                resultProcess.FieldsRelations = new List<CLS_ResultadoProceso_Info.CLS_FieldRelation_Info>();

                try
                {
                    var solicitudBAL = new CLS_Solicitud_BAL();
                    // The company name is read once and reused for every row.
                    string empresa = new CLS_CompaniaBAL().GetCompaniaInfo().RazonSocial;

                    foreach (int id in ids)
                    {
                        CLS_ResultadoProceso_Info.CLS_FieldRelation_Info field = new CLS_ResultadoProceso_Info.CLS_FieldRelation_Info();
                        var solicitudInfo = solicitudBAL.GetEntityObject(id);
                        field.DetData0 = empresa;
                        // The pattern hh with tt prints a 12-hour clock with a marker; for
                        // example, 14:05 prints as 02:05:00 with the culture's PM marker.
                        field.DetData1 = solicitudInfo.FechaInicial.ToString("dd-MM-yyyy hh:mm:ss tt");
                        field.DetData2 = solicitudInfo.FechaFinal.ToString("dd-MM-yyyy hh:mm:ss tt");
                        // A request with a non-blank issuer RFC counts as issued; every other
                        // request, including one with a blank RFC, counts as received.
                        field.DetData3 = (!string.IsNullOrWhiteSpace(solicitudInfo.RFCEmisor)) ? "Emitido" : "Recibido";
                        resultProcess.FieldsRelations.Add(field);
                    }
                }
                catch (Exception ex)
                {
                    // A request or company that cannot be read sends nothing, so no notice gives a
                    // wrong count of sent requests.
                    Funciones.Log("DraberexInformationNotification: " + ex.Message);
                    return;
                }

                // When ids is not empty, the loop either adds one row per id or returns from the
                // catch, so this count equals ids.Count whenever it is reached.
                int fieldsCount = ((resultProcess.FieldsRelations != null && resultProcess.FieldsRelations.Any()) ? resultProcess.FieldsRelations.Count : 0);

                if (fieldsCount <= 0)
                    return;

                resultProcess.Caption = "Períodos solicitados por descargar, para más información, favor de revisar el monitor de AuditaNET.";
                // For example, ids 12, 15 and 20 give "Se enviaron 3 solicitudes por período." and
                // Data0 "3".
                resultProcess.Description = string.Format("Se enviaron {0} solicitudes por período.", fieldsCount);
                resultProcess.Data0 = fieldsCount.ToString();
                resultProcess.SuccessExecution = true;
                _notifications.EndProcess(startProcess, resultProcess);
            }
            catch (Exception ex)
            {
                Funciones.Log("DraberexInformationNotification: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads a process run's logs to find a date range and the error texts, then sends the
        /// missing-invoice notice for that range.
        /// </summary>
        public void DraberexErrorNotification(string processGuid)
        {
            var processLogBAL = new CLS_ProcessLog_BAL(string.Empty);
            var missingInvoicesLogs = processLogBAL.GetLogsByProcessGuidAsList(processGuid);

            if (missingInvoicesLogs == null || !missingInvoicesLogs.Any() || !missingInvoicesLogs.Any(x => !string.IsNullOrWhiteSpace(x.AdditionalData)))
                return;

            var data = missingInvoicesLogs.LastOrDefault(x => !string.IsNullOrWhiteSpace(x.AdditionalData)).AdditionalData;
            // Convert.ToDateTime parses with the current culture and throws to the caller on bad
            // text. The first date becomes the start and the last becomes the end, so a single
            // date gives the same start and end.
            var dateList = data.Split(new string[] { ",", ";", ", ", "; " }, StringSplitOptions.RemoveEmptyEntries).Select(x => Convert.ToDateTime(x.Trim())).ToList();
            // An empty list gives DateTime.MinValue, which marks a missing date. The overload that
            // takes dates returns without sending anything when either bound is MinValue.
            DateTime startDate = dateList.FirstOrDefault();
            DateTime endDate = dateList.LastOrDefault();

            // Errors are taken in log date order, so the message lines follow the order in which
            // they were logged.
            List<CLS_ProcessLog_Info> errors = missingInvoicesLogs.OrderBy(x => x.Date).Where(x => !string.IsNullOrWhiteSpace(x.ErrorMessage)).ToList();
            string error = string.Empty;
            if (errors.Any())
            {
                StringBuilder builder = new StringBuilder();
                List<string> _errores = new List<string>();

                foreach (var err in errors)
                {
                    // Removing Environment.NewLine turns a multi-line message into one line before
                    // the duplicate checks.
                    string _error = err.ErrorMessage.Replace(Environment.NewLine, string.Empty).Trim();

                    // For a message with a colon or equals sign, the text after the last separator
                    // is kept as a short reason, ahead of the full message. For example, "Fallo:
                    // sin conexión" adds "sin conexión" and then "Fallo: sin conexión"; ": " is
                    // listed before ":", so a match at the same spot also takes the space.
                    if (_error.Contains(": ") || _error.Contains(":") || _error.Contains("= ") || _error.Contains("="))
                    {
                        var lastSegment = _error.Split(new string[] { ": ", ":", "= ", "=" }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();

                        // A whitespace-only tail skips the whole message. For example, "Fallo:  "
                        // splits into "Fallo" and " ", so neither the tail nor the full text is
                        // added.
                        if (string.IsNullOrWhiteSpace(lastSegment))
                            continue;

                        // Contains is an exact match, so repeated reasons and messages each appear
                        // once, in first-seen order.
                        if (!_errores.Contains(lastSegment))
                            _errores.Add(lastSegment);
                    }

                    if (!_errores.Contains(_error))
                        _errores.Add(_error);
                }

                // Each entry is written with AppendLine, so the result ends with a line break;
                // with no errors the string stays empty.
                _errores.ForEach(x => { builder.AppendLine(x); });
                error = builder.ToString();
            }

            DraberexErrorNotification(startDate, endDate, error);
        }

        /// <summary>
        /// Counts missing invoices between the two dates, grouped by day and by issued or received,
        /// and sends them under DRABEREX_ERROR_NOTIFICATION.
        /// </summary>
        public void DraberexErrorNotification(DateTime startDate, DateTime endDate, string errorMessage)
        {
            try
            {
                if (startDate == DateTime.MinValue || endDate == DateTime.MinValue)
                    return;

                CLS_Notifications_BAL _notifications = new CLS_Notifications_BAL();
                CLS_StartProcess_Info startProcess = _notifications.StartProcess();
                CLS_ResultadoProceso_Info resultProcess = new CLS_ResultadoProceso_Info("DRABEREX_ERROR_NOTIFICATION");
                resultProcess.FieldsRelations = new List<CLS_ResultadoProceso_Info.CLS_FieldRelation_Info>();

                // Unlike in the request notice, a failure here is logged and the method goes on,
                // so rows added before the failure are still sent.
                try
                {
                    CLS_CompaniaInfo compania = new CLS_CompaniaBAL().GetCompaniaInfo();
                    var missingInvoicesBAL = new CLS_MissingInvoices_BAL(string.Empty);
                    var errorsList = missingInvoicesBAL.GetAllMissingInvoices(startDate, endDate, compania.Rfc);

                    // Grouping by the date part lists each calendar day with missing invoices
                    // once; GetFlatStartDate and GetFlatEndDate then give the bounds used to pick
                    // that day's invoices.
                    foreach (var date in errorsList.GroupBy(x => x.BillingDate.Date).Select(x => x.Key).ToList())
                    {
                        DateTime initialDate = Funciones.GetFlatStartDate(date);
                        DateTime finalDate = Funciones.GetFlatEndDate(date);
                        var filteredList = errorsList.FindAll(x => x.BillingDate >= initialDate && x.BillingDate <= finalDate);

                        if (filteredList.Any())
                        {
                            // Each day yields up to two rows, one for issued and one for received,
                            // and no row for a type with nothing missing.
                            var issuedList = filteredList.FindAll(x => x.Type == CFDI.Draberex.Core.EntityObjects.MissingInvoices.CLS_MissingInvoice_Info.InvoiceType.Issued);
                            var receivedList = filteredList.FindAll(x => x.Type == CFDI.Draberex.Core.EntityObjects.MissingInvoices.CLS_MissingInvoice_Info.InvoiceType.Received);

                            if (issuedList.Any())
                            {
                                resultProcess.FieldsRelations.Add(new CLS_ResultadoProceso_Info.CLS_FieldRelation_Info()
                                {
                                    DetData0 = compania.RazonSocial,
                                    DetData1 = initialDate.ToString("dd-MM-yyyy hh:mm:ss tt"),
                                    DetData2 = finalDate.ToString("dd-MM-yyyy hh:mm:ss tt"),
                                    DetData3 = "Emitidos",
                                    DetData4 = issuedList.Count.ToString()
                                });
                            }

                            if (receivedList.Any())
                            {
                                resultProcess.FieldsRelations.Add(new CLS_ResultadoProceso_Info.CLS_FieldRelation_Info()
                                {
                                    DetData0 = compania.RazonSocial,
                                    DetData1 = initialDate.ToString("dd-MM-yyyy hh:mm:ss tt"),
                                    DetData2 = finalDate.ToString("dd-MM-yyyy hh:mm:ss tt"),
                                    DetData3 = "Recibidos",
                                    DetData4 = receivedList.Count.ToString()
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Funciones.Log("DraberexErrorNotification: " + ex.Message);
                }

                int fieldsCount = ((resultProcess.FieldsRelations != null && resultProcess.FieldsRelations.Any()) ? resultProcess.FieldsRelations.Count : 0);
                if (fieldsCount <= 0)
                    return;

                // Reads the counts back from DetData4 and adds them. For example, one day with 3
                // issued and 2 received plus another day with 4 issued gives rows 3, 2 and 4 and
                // the text "No se pudieron descargar 9 UUIDs.".
                int missingCount = resultProcess.FieldsRelations.Select(x => Convert.ToInt32(x.DetData4)).Sum();
                resultProcess.Caption = "Comprobantes que no se pudieron descargar.";
                resultProcess.Description = string.Format("No se pudieron descargar {0} UUIDs.", missingCount);
                // The error text comes from the GUID overload and may be empty, in which case
                // Data0 holds only the "Error(es): " prefix.
                resultProcess.Data0 = "Error(es): " + errorMessage;
                resultProcess.SuccessExecution = true;
                _notifications.EndProcess(startProcess, resultProcess);
            }
            catch (Exception ex)
            {
                Funciones.Log("DraberexErrorNotification: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the general error notice for a process run, with one row per logged error message;
        /// all exceptions are logged, not rethrown.
        /// </summary>
        public void DraberexDataErrorNotification(string processGuid)
        {
            try
            {
                var processLogBAL = new CLS_ProcessLog_BAL(string.Empty);
                var errorLogs = processLogBAL.GetLogsByProcessGuidAsList(processGuid);

                // Returns before StartProcess when the run has no logs at all.
                if (errorLogs == null || !errorLogs.Any())
                    return;

                CLS_Notifications_BAL _notifications = new CLS_Notifications_BAL();
                CLS_StartProcess_Info startProcess = _notifications.StartProcess();
                CLS_ResultadoProceso_Info resultProcess = new CLS_ResultadoProceso_Info("DRABEREX_GENERAL_ERROR_NOTIFICATION");
                resultProcess.FieldsRelations = new List<CLS_ResultadoProceso_Info.CLS_FieldRelation_Info>();

                try
                {
                    var logs = errorLogs.OrderBy(x => x.Date).Where(x => !string.IsNullOrWhiteSpace(x.ErrorMessage)).ToList();
                    foreach (var log in logs)
                    {
                        CLS_ResultadoProceso_Info.CLS_FieldRelation_Info field = new CLS_ResultadoProceso_Info.CLS_FieldRelation_Info()
                        {
                            DetData0 = log.ErrorMessage
                        };
                        resultProcess.FieldsRelations.Add(field);
                    }

                    // When logs exist but none holds an error message, a single generic row is
                    // sent instead, so any run with logs produces a notice unless a read fails.
                    if (!resultProcess.FieldsRelations.Any())
                    {
                        CLS_ResultadoProceso_Info.CLS_FieldRelation_Info field = new CLS_ResultadoProceso_Info.CLS_FieldRelation_Info()
                        {
                            DetData0 = "Se presentaron uno o varios errores, favor de revisar los archivos de log para más información"
                        };
                        resultProcess.FieldsRelations.Add(field);
                    }
                }
                catch { }

                // The empty catch above keeps, without logging, whatever rows were added before a
                // failure. Data0 holds the row count; for example, three logged errors give "3".
                int fieldsCount = ((resultProcess.FieldsRelations != null && resultProcess.FieldsRelations.Any()) ? resultProcess.FieldsRelations.Count : 0);

                if (fieldsCount <= 0)
                    return;

                resultProcess.Caption = "El proceso no se pudo finalizar.";
                resultProcess.Description = "Se presentaron uno o varios errores para continuar con el proceso.";
                resultProcess.Data0 = fieldsCount.ToString();
                resultProcess.SuccessExecution = true;
                _notifications.EndProcess(startProcess, resultProcess);
            }
            catch (Exception ex)
            {
                Funciones.Log("DraberexDataErrorNotification: " + ex.Message);
            }
        }

        /// <summary>
        /// Inserts the default receiver group only when no group with that code exists, and leaves
        /// an existing group's settings unchanged.
        /// </summary>
        private void CreateGroupDefault()
        {
            try
            {
                CLS_GROUP group = CLS_GROUP.GetGroupByCode_(Core.Properties.Resources.DefaultNotificationGroup);
                if (group != null)
                    return;

                // The schedule values span days 1 to 31, 00:00 to 23:59 and all seven weekdays.
                group = new CLS_GROUP();
                group.Clave = Core.Properties.Resources.DefaultNotificationGroup;
                group.Descripcion = "Descargas en tiempo real DM Draberex";
                group.Nivel = 1;
                group.DiaInicio = 1;
                group.DiaFin = 31;
                group.HoraInicial = 0;
                group.MinutoInicial = 0;
                group.HoraFinal = 23;
                group.MinutoFinal = 59;
                group.Lunes = true;
                group.Martes = true;
                group.Miercoles = true;
                group.Jueves = true;
                group.Viernes = true;
                group.Sabado = true;
                group.Domingo = true;
                // Insert returns the new id, which is stored back on the object.
                group.ID = group.Insert();
            }
            catch (Exception ex)
            {
                // Failures are rethrown as a new Exception whose message carries the method name,
                // so VerifyDefaultNotifications stops before any template or notification is
                // saved.
                throw new Exception("CreateGroupDefault: " + ex.Message);
            }
        }

        /// <summary>
        /// Used both in the filter that loads the process rows and as the ModuleName of inserted
        /// rows; with a different value, setup finds none of the three codes and inserts them again
        /// under the new name.
        /// </summary>
        public const string ModuleName = "CFDIDraberex";
        /// <summary>
        /// Setup objects created once in the constructor; the send methods create their own instead
        /// of using these.
        /// </summary>
        private CLS_ProcesoModulo_BAL ProcesoModuloBAL;
        private CLS_EmailTemplate EmailTemplateBAL;
        private CLS_Notificacion_BAL NotificacionBAL ;
        private CLS_Notifications_BAL NotificationsBAL;
        private CLS_Sender_BAL SenderBAL;
    }
}
