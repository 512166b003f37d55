using System;
using System.Configuration;
using System.Xml.Linq;

namespace ScheduleSupport
{
    /// <summary>
    /// The Schedule Server's start: lists the scheduled points and the next start of each within the horizon.
    /// Usage: ScheduleServer.exe [horizonMinutes]  (the DradaDor connection string and the default horizon come from ScheduleServer.exe.config)
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // Stored times are parsed as "M/d/yyyy h:mm:ss tt" with the current culture, so the
            // date separator and the AM/PM designators must be those of en-US.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            string conn = ConfigurationManager.AppSettings["connDradaDor"];
            // A missing HorizonMinutes converts to 0, and then every point reports no start.
            int horizon = Convert.ToInt32(args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["HorizonMinutes"]);

            XDocument points = new DradadorScheduledPoint(conn).getScheduledPoints(-1, conn);
            foreach (XElement err in points.Descendants("err"))
                Console.WriteLine("Error: " + err.Attribute("display").Value);
            foreach (XElement point in points.Descendants("ref"))
            {
                int id = Convert.ToInt32(point.Attribute("name").Value);
                string logicName = point.Element("str").Attribute("value").Value;
                ScheduleGenerics generics = new ScheduleGenerics();
                DateTime next = generics.nextStartDateTime(id, DateTime.Now, horizon, conn);
                // Failures return a fixed date, so errorMessage decides what is printed.
                Console.WriteLine(id + "\t" + logicName + "\t" + (generics.errorMessage.Length > 0 ? generics.errorMessage : next.ToString()));
            }
        }
    }
}
