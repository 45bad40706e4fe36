// Stand-in for the CFDI core company book (the real one is not available): reads the first Companias row.
using System.Linq;
using NASA.CONSOFT.CFDI.CORE.Global;
using NASA.PROCNASA.GLOBAL;

namespace NASA.CONSOFT.CFDI.CORE.BusinessLayer.Global
{
    public class CLS_CompaniaBAL
    {
        public CLS_CompaniaInfo GetCompaniaInfo()
        {
            return CLS_StubDatabase.Query("SELECT Rfc, RazonSocial FROM Companias LIMIT 1",
                r => new CLS_CompaniaInfo { Rfc = r["rfc"] as string, RazonSocial = r["razonsocial"] as string }).FirstOrDefault();
        }
    }
}

namespace NASA.CONSOFT.CFDI.CORE.Global
{
    public class CLS_CompaniaInfo
    {
        public string Rfc { get; set; }
        public string RazonSocial { get; set; }
    }
}
