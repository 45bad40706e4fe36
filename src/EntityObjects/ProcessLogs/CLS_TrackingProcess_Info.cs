using CFDI.Draberex.Core.EntityObjects.Enums;

namespace CFDI.Draberex.Core.EntityObjects.ProcessLogs
{
    /// <summary>
    /// The result of one step of a run.
    /// </summary>
    public class CLS_TrackingProcess_Info
    {
        public CLS_TrackingProcess_Info(ProcessStep step, bool result)
        {
            Step = step;
            Result = result;
        }

        public ProcessStep Step { get; set; }
        public bool Result { get; set; }
    }
}
