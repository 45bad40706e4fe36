using CFDI.Draberex.Core.DataAccessLayer;
using CFDI.Draberex.Core.EntityObjects.Enums;
using CFDI.Draberex.Core.Global;
using System;

namespace CFDI.Draberex.Core.BusinessLayer.WebScraping
{
    /// <summary>
    /// Counts each project's downloads per method and day against the daily limits.
    /// </summary>
    public class CLS_ScrapingControl_BAL
    {
        private readonly CLS_Database_DAL Database;

        public CLS_ScrapingControl_BAL(string connectionString)
        {
            Database = new CLS_Database_DAL(connectionString);
        }

        /// <summary>
        /// True while the project's downloads by that method today are fewer than the maximum.
        /// </summary>
        public bool CanDownloadByDownloadMethod(int projectId, DownloadMethod downloadMethod, int maximumAttempts)
        {
            var today = Funciones.GetFlatStartDate(Funciones.GetDateTimeNow());
            var downloads = Convert.ToInt32(Database.ExecuteScalar("SELECT count(*) FROM ScrapingControl WHERE ProjectId = @project AND DownloadMethod = @method AND Date >= @today",
                ("project", projectId), ("method", (int)downloadMethod), ("today", today)));
            return downloads < maximumAttempts;
        }

        public void RegisterDownload(int projectId, DownloadMethod downloadMethod)
        {
            Database.ExecuteNonQuery("INSERT INTO ScrapingControl (ProjectId, DownloadMethod, Date) VALUES (@project, @method, @date)",
                ("project", projectId), ("method", (int)downloadMethod), ("date", Funciones.GetDateTimeNow()));
        }

        /// <summary>
        /// Deletes the rows dated on or before the given date.
        /// </summary>
        public void DeleteHistoricalRegisters(DateTime date)
        {
            Database.ExecuteNonQuery("DELETE FROM ScrapingControl WHERE Date <= @date", ("date", date));
        }
    }
}
