using CFDI.Draberex.Core.BusinessLayer.Classes;
using CFDI.Draberex.Core.BusinessLayer.Notifications;
using System;

namespace CFDI.Draberex.Example
{
    /// <summary>
    /// Does what the host service does on each run: registers the module's notifications, then
    /// downloads what is missing. The first argument, when given, is the number of days back.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            new CLS_Notification_BAL().VerifyDefaultNotifications();

            var process = new CLS_DraberexProcess_BAL();
            if (args.Length > 0)
                process.BackDays = Convert.ToInt32(args[0]);

            process.ExecuteProcess();
            Console.WriteLine("Proceso terminado ({0} días).", process.BackDays);
        }
    }
}
