using CFDI.Draberex.Core.EntityObjects.Configuration;
using System;
using System.IO;
using System.Xml.Serialization;

namespace CFDI.Draberex.Core.BusinessLayer.Configuration
{
    public class CLS_Configuration_BAL
    {
        public const string FileName = "DraberexConfiguration.xml";

        /// <summary>
        /// Reads the settings file that ships beside the assembly. Returns null when the file is
        /// missing or cannot be read.
        /// </summary>
        public CLS_Configuration_Info LoadFromFile()
        {
            try
            {
                var path = Path.Combine(Path.GetDirectoryName(typeof(CLS_Configuration_BAL).Assembly.Location), FileName);
                using (var stream = File.OpenRead(path))
                {
                    return (CLS_Configuration_Info)new XmlSerializer(typeof(CLS_Configuration_Info)).Deserialize(stream);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
