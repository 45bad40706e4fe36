// Stand-in for the framework's internal book entities (the real ones are not available): sender, notification and recipient records.
using System.Collections.Generic;

namespace NASA.CONSOFT.CoreFoundation.eBook.EntityObjects.InternalBooks
{
    public class CLS_Sender_Info
    {
        public string Code { get; set; }
        public string Email { get; set; }
        public string Description { get; set; }
    }

    public class CLS_Notificacion_Info
    {
        public enum eSendingMethod
        {
            ConsoftWebService
        }

        public string NotificationCode { get; set; }
        public string ProcessCode { get; set; }
        public string Description { get; set; }
        public eSendingMethod SendingMethod { get; set; }
        public string Sender { get; set; }
        public string EmailTemplateName { get; set; }
        public string GroupFieldDetails { get; set; }
        public string TableFieldsdetails { get; set; }
        public List<CLS_DestinatariosNotificacion_Info> Destinatarios { get; set; } = new List<CLS_DestinatariosNotificacion_Info>();
    }

    public class CLS_DestinatariosNotificacion_Info
    {
        public enum eReceiverType
        {
            Group
        }

        public string NotificationCode { get; set; }
        public string ReceiverCode { get; set; }
        public string ReceiverName { get; set; }
        public eReceiverType ReceiverType { get; set; }
    }
}
