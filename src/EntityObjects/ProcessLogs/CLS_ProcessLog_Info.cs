/*
 * One ProcessLogs row read back for a run; the text fields are null where the column is null.
 */
using System;

namespace CFDI.Draberex.Core.EntityObjects.ProcessLogs
{
    public class CLS_ProcessLog_Info
    {
        public DateTime Date { get; set; }
        public string DescriptionStep { get; set; }
        public string ErrorMessage { get; set; }
        public string AdditionalData { get; set; }
    }
}
