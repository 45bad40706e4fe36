// Stand-in for the framework's process classes (the real ones are not available): the start marker and the result a notification is built from.
using System;
using System.Collections.Generic;

namespace NASA.PROCNASA.Classes
{
    public class CLS_StartProcess_Info
    {
        public DateTime StartTime { get; set; }
    }

    public class CLS_ResultadoProceso_Info
    {
        public CLS_ResultadoProceso_Info(string processCode)
        {
            ProcessCode = processCode;
            FieldsRelations = new List<CLS_FieldRelation_Info>();
        }

        public string ProcessCode { get; set; }
        public List<CLS_FieldRelation_Info> FieldsRelations { get; set; }
        public string Caption { get; set; }
        public string Description { get; set; }
        public string Data0 { get; set; }
        public bool SuccessExecution { get; set; }

        public class CLS_FieldRelation_Info
        {
            public string DetData0 { get; set; }
            public string DetData1 { get; set; }
            public string DetData2 { get; set; }
            public string DetData3 { get; set; }
            public string DetData4 { get; set; }
        }
    }
}
