using System;
using System.Configuration;
using System.Linq;

namespace QuestHost
{
    /// <summary>
    /// Hosts the Quest dedicated-services patch as its service host does: creates QuestGenerics, gives it the Quest
    /// connection string from QuestHost.exe.config and calls Main(). With a word it makes that public call instead:
    /// LoadAllSiteLogs, LoadSpecificSiteLogs id…, LoadAllSiteAlarms, GetAllSiteIDs, SiteIdToLogicName id.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // strConnQuest is static and read by every Quest-catalog query, so it must be set
            // before any call. A missing "connQuest" key leaves it null.
            QuestGenerics.QuestGenerics.strConnQuest = ConfigurationManager.AppSettings["connQuest"];
            QuestGenerics.QuestGenerics quest = new QuestGenerics.QuestGenerics();
            // With no arguments the host behaves like the service and runs Main.
            string call = args.Length > 0 ? args[0] : "Main";
            switch (call)
            {
                case "Main": Console.WriteLine(quest.Main()); break;
                case "LoadAllSiteLogs": Console.WriteLine(quest.LoadAllSiteLogs()); break;
                // Every word after the call name is taken as a site ID. A bare call passes an
                // empty array.
                case "LoadSpecificSiteLogs": Console.WriteLine(quest.LoadSpecificSiteLogs(args.Skip(1).ToArray())); break;
                case "LoadAllSiteAlarms": Console.WriteLine(quest.LoadAllSiteAlarms()); break;
                case "GetAllSiteIDs": Console.WriteLine(string.Join(",", quest.GetAllSiteIDs())); break;
                // Without an id an empty string is passed, which returns just the "QuestSite #"
                // prefix with no query.
                case "SiteIdToLogicName": Console.WriteLine(quest.SiteIdToLogicName(args.Length > 1 ? args[1] : "")); break;
                default: Console.WriteLine("Unknown call: " + call); break;
            }
        }
    }
}
