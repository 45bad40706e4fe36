// Stand-in for the framework's internal books (the real ones are not available): process modules, senders and notifications in PostgreSQL.
using NASA.CONSOFT.CoreFoundation.eBook.EntityObjects.InternalBooks;
using NASA.PROCNASA.GLOBAL;

namespace NASA.CONSOFT.CoreFoundation.eBook.BusinessLayer.InternalBooks
{
    public class CLS_ProcesoModulo_BAL
    {
    }

    public class CLS_Sender_BAL
    {
        public bool SenderExists(string code)
        {
            return (bool)CLS_StubDatabase.ExecuteScalar("SELECT EXISTS (SELECT 1 FROM Senders WHERE Code = $1)", code);
        }

        public void Save(CLS_Sender_Info info)
        {
            CLS_StubDatabase.ExecuteNonQuery("INSERT INTO Senders (Code, Email, Description) VALUES ($1, $2, $3)", info.Code, info.Email, info.Description);
        }
    }

    public class CLS_Notificacion_BAL
    {
        public bool NotificationExists(string code)
        {
            return (bool)CLS_StubDatabase.ExecuteScalar("SELECT EXISTS (SELECT 1 FROM Notificaciones WHERE NotificationCode = $1)", code);
        }
    }
}
