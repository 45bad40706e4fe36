// Stand-in for SAT's portal and web service (they cannot be reached): reads Metadata.txt and <UUID>.xml files from the folder named by SATFolder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SAT.Services
{
    public class CLS_SAT_Service
    {
        public List<CLS_SATMetadata_Info> GetMetadata(string rfc, bool asIssuer, DateTime startDate, DateTime endDate)
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("SATFolder"), "Metadata.txt");
            if (!File.Exists(path))
            {
                return new List<CLS_SATMetadata_Info>();
            }
            // The first line is SAT's header.
            return File.ReadAllLines(path).Skip(1).Where(line => !string.IsNullOrWhiteSpace(line)).Select(Parse)
                .Where(m => string.Equals(asIssuer ? m.RfcEmisor : m.RfcReceptor, rfc, StringComparison.OrdinalIgnoreCase)
                    && m.FechaEmision >= startDate && m.FechaEmision <= endDate)
                .ToList();
        }

        public string GetXml(string uuid)
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("SATFolder"), uuid + ".xml");
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        private static CLS_SATMetadata_Info Parse(string line)
        {
            string[] f = line.Split('~');
            return new CLS_SATMetadata_Info
            {
                Uuid = f[0],
                RfcEmisor = f[1],
                NombreEmisor = f[2],
                RfcReceptor = f[3],
                NombreReceptor = f[4],
                RfcPac = f[5],
                FechaEmision = Date(f[6]),
                FechaCertificacionSat = Date(f[7]),
                Monto = decimal.Parse(f[8], CultureInfo.InvariantCulture),
                EfectoComprobante = f[9],
                Estatus = int.Parse(f[10], CultureInfo.InvariantCulture),
                FechaCancelacion = string.IsNullOrWhiteSpace(f[11]) ? (DateTime?)null : Date(f[11])
            };
        }

        private static DateTime Date(string text)
        {
            return DateTime.ParseExact(text.Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }

    public class CLS_SATMetadata_Info
    {
        public string Uuid { get; set; }
        public string RfcEmisor { get; set; }
        public string NombreEmisor { get; set; }
        public string RfcReceptor { get; set; }
        public string NombreReceptor { get; set; }
        public string RfcPac { get; set; }
        public DateTime FechaEmision { get; set; }
        public DateTime FechaCertificacionSat { get; set; }
        public decimal Monto { get; set; }
        public string EfectoComprobante { get; set; }
        public int Estatus { get; set; }
        public DateTime? FechaCancelacion { get; set; }
    }
}
