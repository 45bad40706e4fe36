/*
 * Each step of a run becomes a row in ProcessLogs, keyed by the run's GUID; the class can also
 * read a run's rows back and delete them. Every call opens its own connection through
 * CLS_Database_DAL, so separate PushLog calls are not grouped in one transaction.
 */
using CFDI.Draberex.Core.DataAccessLayer;
using CFDI.Draberex.Core.EntityObjects.Enums;
using CFDI.Draberex.Core.EntityObjects.ProcessLogs;
using CFDI.Draberex.Core.Global;
using System.Collections.Generic;

namespace CFDI.Draberex.Core.BusinessLayer.ProcessLogs
{
    /// <summary>
    /// Stores the steps of a run under its process GUID.
    /// </summary>
    public class CLS_ProcessLog_BAL
    {
        private readonly CLS_Database_DAL Database;

        /// <summary>
        /// A blank or whitespace-only connection string falls back to the system connection string
        /// inside CLS_Database_DAL.
        /// </summary>
        public CLS_ProcessLog_BAL(string connectionString)
        {
            Database = new CLS_Database_DAL(connectionString);
        }

        public void PushLog(string processGuid, string descriptionStep, bool success, string errorMessage, string additionalData, eLogType logType = eLogType.Information, eLogLevel logLevel = eLogLevel.UserAndSupport)
        {
            // The enums are stored as their integer values, so renumbering eLogType or eLogLevel
            // changes the meaning of rows already written. Null messages are stored as SQL NULL.
            // The date comes from the local clock.
            Database.ExecuteNonQuery("INSERT INTO ProcessLogs (ProcessGuid, Date, DescriptionStep, Success, ErrorMessage, AdditionalData, LogType, LogLevel) VALUES (@guid, @date, @step, @success, @error, @data, @type, @level)",
                ("guid", processGuid), ("date", Funciones.GetDateTimeNow()), ("step", descriptionStep), ("success", success),
                ("error", errorMessage), ("data", additionalData), ("type", (int)logType), ("level", (int)logLevel));
        }

        /// <summary>
        /// The logs of a run in the order they were written.
        /// </summary>
        public List<CLS_ProcessLog_Info> GetLogsByProcessGuidAsList(string processGuid)
        {
            // Rows are ordered by Id, not by Date. Success, LogType and LogLevel are not read
            // back. Date must be non-null, or GetDateTime throws.
            return Database.ExecuteList("SELECT Date, DescriptionStep, ErrorMessage, AdditionalData FROM ProcessLogs WHERE ProcessGuid = @guid ORDER BY Id",
                record => new CLS_ProcessLog_Info
                {
                    Date = record.GetDateTime(0),
                    DescriptionStep = record.IsDBNull(1) ? null : record.GetString(1),
                    ErrorMessage = record.IsDBNull(2) ? null : record.GetString(2),
                    AdditionalData = record.IsDBNull(3) ? null : record.GetString(3)
                }, ("guid", processGuid));
        }

        public void DeleteLogsByProcessGuid(string processGuid)
        {
            // Removes every row of the run; a GUID with no rows deletes nothing and raises no
            // error.
            Database.ExecuteNonQuery("DELETE FROM ProcessLogs WHERE ProcessGuid = @guid", ("guid", processGuid));
        }
    }
}
