// Stand-in for the framework's notification service (the real one is not available): stores notifications and writes each e-mail as a file into NotificationsFolder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NASA.CONSOFT.CoreFoundation.eBOOK.BusinessLayer.DefaultBooks;
using NASA.CONSOFT.CoreFoundation.eBOOK.EntityObjects.DefaultBooks;
using NASA.CONSOFT.CoreFoundation.eBook.EntityObjects.InternalBooks;
using NASA.PROCNASA.Classes;
using NASA.PROCNASA.GLOBAL;
using Newtonsoft.Json;
using FieldRelation = NASA.PROCNASA.Classes.CLS_ResultadoProceso_Info.CLS_FieldRelation_Info;

namespace NASA.PROCNASA.BusinessLayer
{
    public class CLS_Notifications_BAL
    {
        public class CLS_Field_Info
        {
            public string FieldName { get; set; }
            public string Description { get; set; }
            public int Order { get; set; }
        }

        public void SaveNotificationWithOutTransaction(CLS_Notificacion_Info info)
        {
            CLS_StubDatabase.ExecuteNonQuery("INSERT INTO Notificaciones (NotificationCode, ProcessCode, Description, SendingMethod, Sender, EmailTemplateName, GroupFieldDetails, TableFieldsdetails) VALUES ($1, $2, $3, $4, $5, $6, $7, $8)",
                info.NotificationCode, info.ProcessCode, info.Description, (int)info.SendingMethod, info.Sender, info.EmailTemplateName, info.GroupFieldDetails, info.TableFieldsdetails);
            foreach (CLS_DestinatariosNotificacion_Info receiver in info.Destinatarios)
            {
                CLS_StubDatabase.ExecuteNonQuery("INSERT INTO DestinatariosNotificacion (NotificationCode, ReceiverCode, ReceiverName, ReceiverType) VALUES ($1, $2, $3, $4)",
                    receiver.NotificationCode, receiver.ReceiverCode, receiver.ReceiverName, (int)receiver.ReceiverType);
            }
        }

        public CLS_StartProcess_Info StartProcess()
        {
            return new CLS_StartProcess_Info { StartTime = DateTime.Now };
        }

        public void EndProcess(CLS_StartProcess_Info start, CLS_ResultadoProceso_Info result)
        {
            string folder = Environment.GetEnvironmentVariable("NotificationsFolder");
            Directory.CreateDirectory(folder);
            List<CLS_Notificacion_Info> notifications = CLS_StubDatabase.Query("SELECT * FROM Notificaciones WHERE ProcessCode = $1",
                r => new CLS_Notificacion_Info
                {
                    NotificationCode = r["notificationcode"] as string,
                    Sender = r["sender"] as string,
                    EmailTemplateName = r["emailtemplatename"] as string,
                    GroupFieldDetails = r["groupfielddetails"] as string,
                    TableFieldsdetails = r["tablefieldsdetails"] as string
                }, result.ProcessCode);

            foreach (CLS_Notificacion_Info notification in notifications)
            {
                CLS_EmailTemplateInfo template = new CLS_EmailTemplate().GetEmailTemplate(notification.EmailTemplateName);
                List<string> receivers = CLS_StubDatabase.Query("SELECT ReceiverCode FROM DestinatariosNotificacion WHERE NotificationCode = $1", r => r["receivercode"] as string, notification.NotificationCode);
                List<CLS_Field_Info> fields = JsonConvert.DeserializeObject<List<CLS_Field_Info>>(notification.TableFieldsdetails ?? "[]").OrderBy(f => f.Order).ToList();
                List<List<FieldRelation>> messages = notification.GroupFieldDetails == "NINGUNO"
                    ? new List<List<FieldRelation>> { result.FieldsRelations }
                    : result.FieldsRelations.GroupBy(row => GetValue(row, notification.GroupFieldDetails)).Select(g => g.ToList()).ToList();

                for (int n = 0; n < messages.Count; n++)
                {
                    string table = "<table><tr>" + string.Concat(fields.Select(f => "<th>" + Encode(f.Description) + "</th>")) + "</tr>"
                        + string.Concat(messages[n].Select(row => "<tr>" + string.Concat(fields.Select(f => "<td>" + Encode(GetValue(row, f.FieldName)) + "</td>")) + "</tr>"))
                        + "</table>";
                    string body = template.Body
                        .Replace("[CAPTION]", Encode(result.Caption))
                        .Replace("[DESCRIPTION]", Encode(result.Description))
                        .Replace("[DATA0]", Encode(result.Data0))
                        .Replace("[TABLE]", table);
                    string path = Path.Combine(folder, string.Format("{0}_{1:yyyyMMddHHmmssfff}_{2}.html", notification.NotificationCode, DateTime.Now, n + 1));
                    File.WriteAllText(path, string.Join(Environment.NewLine, "Subject: " + template.Subject, "From: " + notification.Sender, "To: " + string.Join(", ", receivers), "", body));
                }
            }
        }

        // Escapes only the markup characters, so accented text stays readable in the message.
        private static string Encode(string value)
        {
            return value == null ? null : value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        private static string GetValue(FieldRelation row, string property)
        {
            return typeof(FieldRelation).GetProperty(property).GetValue(row) as string;
        }
    }
}
