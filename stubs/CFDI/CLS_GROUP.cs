// Stand-in for the CFDI core notification group (the real one is not available): reads and inserts Groups rows.
using System.Linq;
using NASA.PROCNASA.GLOBAL;

namespace NASA.CONSOFT.CFDI.CORE.Classes
{
    public class CLS_GROUP
    {
        public int ID { get; set; }
        public string Clave { get; set; }
        public string Descripcion { get; set; }
        public int Nivel { get; set; }
        public int DiaInicio { get; set; }
        public int DiaFin { get; set; }
        public int HoraInicial { get; set; }
        public int MinutoInicial { get; set; }
        public int HoraFinal { get; set; }
        public int MinutoFinal { get; set; }
        public bool Lunes { get; set; }
        public bool Martes { get; set; }
        public bool Miercoles { get; set; }
        public bool Jueves { get; set; }
        public bool Viernes { get; set; }
        public bool Sabado { get; set; }
        public bool Domingo { get; set; }

        public static CLS_GROUP GetGroupByCode_(string code)
        {
            return CLS_StubDatabase.Query("SELECT ID, Clave FROM Groups WHERE Clave = $1 LIMIT 1",
                r => new CLS_GROUP { ID = (int)r["id"], Clave = r["clave"] as string }, code).FirstOrDefault();
        }

        public int Insert()
        {
            return (int)CLS_StubDatabase.ExecuteScalar("INSERT INTO Groups (Clave, Descripcion, Nivel, DiaInicio, DiaFin, HoraInicial, MinutoInicial, HoraFinal, MinutoFinal, "
                + "Lunes, Martes, Miercoles, Jueves, Viernes, Sabado, Domingo) VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14, $15, $16) RETURNING ID",
                Clave, Descripcion, Nivel, DiaInicio, DiaFin, HoraInicial, MinutoInicial, HoraFinal, MinutoFinal, Lunes, Martes, Miercoles, Jueves, Viernes, Sabado, Domingo);
        }
    }
}
