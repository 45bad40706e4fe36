namespace CFDI.Draberex.Core.EntityObjects.Configuration
{
    /// <summary>
    /// Settings read from DraberexConfiguration.xml. Times are in minutes; limits are downloads
    /// per project and day. A value missing from the file keeps the default below.
    /// </summary>
    public class CLS_Configuration_Info
    {
        public int MaximumExecutionTimeOfTheMainProcess { get; set; } = 30;
        public int MaximumWebScrapingDownloadsPerDay { get; set; } = 1000;
        public int MaximumWebServiceDownloadsPerDay { get; set; } = 1000;
        public int MaximumExecutionTimeOfWebScraping { get; set; } = 20;
        public int MaximumExecutionTimeOfWebService { get; set; } = 20;
    }
}
