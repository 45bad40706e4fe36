// Stand-in for the framework's global configuration (the real one is not available): reads the environment on each access.
using System;

namespace NASA.PROCNASA.GLOBAL
{
    public static class CONFIG
    {
        public static string SystemConnectionString
        {
            get { return Environment.GetEnvironmentVariable("SystemConnectionString"); }
        }

        public static string ProjectCode
        {
            get { return Environment.GetEnvironmentVariable("ProjectCode"); }
        }
    }
}
