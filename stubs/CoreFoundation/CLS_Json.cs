// Stand-in for the framework's JSON helper (the real one is not available): serializes with Newtonsoft.Json.
using Newtonsoft.Json;

namespace NASA.CONSOFT.CoreFoundation.Common.BusinessLayer
{
    public static class CLS_Json
    {
        public static string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
