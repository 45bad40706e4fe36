// Stand-in for the framework's SAT period requests (the real ones are not available): reads and inserts Solicitudes rows.
using System;
using System.Linq;
using NASA.PROCNASA.GLOBAL;

namespace NASA.CONSOFT.Satelites.AuditaNET.Core.BusinessLayer.SATWSProcess
{
    public class CLS_Solicitud_BAL
    {
        public CLS_Solicitud_Info GetEntityObject(int id)
        {
            return CLS_StubDatabase.Query("SELECT * FROM Solicitudes WHERE ID = $1", r => new CLS_Solicitud_Info
            {
                ID = (int)r["id"],
                FechaInicial = (DateTime)r["fechainicial"],
                FechaFinal = (DateTime)r["fechafinal"],
                RFCEmisor = r["rfcemisor"] as string,
                RFCReceptor = r["rfcreceptor"] as string
            }, id).FirstOrDefault();
        }

        public int Save(CLS_Solicitud_Info info)
        {
            return (int)CLS_StubDatabase.ExecuteScalar("INSERT INTO Solicitudes (FechaInicial, FechaFinal, RFCEmisor, RFCReceptor) VALUES ($1, $2, $3, $4) RETURNING ID",
                info.FechaInicial, info.FechaFinal, info.RFCEmisor, info.RFCReceptor);
        }
    }

    public class CLS_Solicitud_Info
    {
        public int ID { get; set; }
        public DateTime FechaInicial { get; set; }
        public DateTime FechaFinal { get; set; }
        public string RFCEmisor { get; set; }
        public string RFCReceptor { get; set; }
    }
}
