// Stand-in for the framework's e-mail template book and entity (the real ones are not available): reads and upserts EmailTemplates rows.
using System.Linq;
using NASA.CONSOFT.CoreFoundation.eBOOK.EntityObjects.DefaultBooks;
using NASA.PROCNASA.GLOBAL;

namespace NASA.CONSOFT.CoreFoundation.eBOOK.BusinessLayer.DefaultBooks
{
    public class CLS_EmailTemplate
    {
        public CLS_EmailTemplateInfo GetEmailTemplate(string name)
        {
            return CLS_StubDatabase.Query("SELECT * FROM EmailTemplates WHERE Name = $1", r => new CLS_EmailTemplateInfo
            {
                Name = r["name"] as string,
                DisplayName = r["displayname"] as string,
                EmailSender = r["emailsender"] as string,
                Subject = r["subject"] as string,
                Body = r["body"] as string,
                SendViaConsoftWebService = r["sendviaconsoftwebservice"] as bool? ?? false
            }, name).FirstOrDefault();
        }

        public void Save(CLS_EmailTemplateInfo info)
        {
            CLS_StubDatabase.ExecuteNonQuery("INSERT INTO EmailTemplates (Name, DisplayName, EmailSender, Subject, Body, SendViaConsoftWebService) VALUES ($1, $2, $3, $4, $5, $6) "
                + "ON CONFLICT (Name) DO UPDATE SET DisplayName = $2, EmailSender = $3, Subject = $4, Body = $5, SendViaConsoftWebService = $6",
                info.Name, info.DisplayName, info.EmailSender, info.Subject, info.Body, info.SendViaConsoftWebService);
        }
    }
}

namespace NASA.CONSOFT.CoreFoundation.eBOOK.EntityObjects.DefaultBooks
{
    public class CLS_EmailTemplateInfo
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string EmailSender { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool SendViaConsoftWebService { get; set; }
    }
}
