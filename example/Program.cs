// Plays SharePoint's part for the feature, and no more: a web application with one site
// collection, on which the feature is activated and deactivated as SharePoint does it, and
// the timer service's next tick over the web application's jobs, given a schedule to run.
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            SPSite site = CreateSite();
            Activate(site);
            Print(site);
            if (args.Length > 0)
            {
                AddEntries(site, File.ReadAllText(args[0]));
                RunJobs(site.WebApplication);
                PrintEntries(site);
            }
            Deactivate(site);
            Print(site);
        }

        public static SPSite CreateSite()
        {
            return new SPWebApplication().Sites.Add();
        }

        #region Feature

        public static void Activate(SPSite site)
        {
            Receiver().FeatureActivated(Properties(site));
        }

        public static void Deactivate(SPSite site)
        {
            Receiver().FeatureDeactivating(Properties(site));
        }

        // As SharePoint does it: the ReceiverClass of Feature.xml, created out of its ReceiverAssembly
        private static SPFeatureReceiver Receiver()
        {
            XElement feature = XElement.Load(SPUtility.GetGenericSetupPath(@"TEMPLATE\FEATURES\TalriRia\Feature.xml"));
            Assembly receiverAssembly = Assembly.Load((string)feature.Attribute("ReceiverAssembly"));
            return (SPFeatureReceiver)Activator.CreateInstance(receiverAssembly.GetType((string)feature.Attribute("ReceiverClass"), true));
        }

        private static SPFeatureReceiverProperties Properties(SPSite site)
        {
            return new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = site } };
        }

        #endregion

        #region Timer

        // Each entry of the JSON array, its fields as they are entered in the TimerJobSchedule list
        public static void AddEntries(SPSite site, string schedule)
        {
            SPList list = site.RootWeb.Lists["TimerJobSchedule"];
            foreach (JsonElement entry in JsonDocument.Parse(schedule).RootElement.EnumerateArray())
            {
                SPListItem item = list.Items.Add();
                foreach (JsonProperty field in entry.EnumerateObject())
                {
                    item[field.Name] = field.Value.ToString();
                }
                item.SystemUpdate();
            }
        }

        // The timer service's next tick: each job of the web application runs once
        public static void RunJobs(SPWebApplication webApplication)
        {
            foreach (SPJobDefinition job in webApplication.JobDefinitions)
            {
                job.Execute(Guid.Empty);
            }
        }

        #endregion

        public static void PrintEntries(SPSite site)
        {
            foreach (SPListItem item in site.RootWeb.Lists["TimerJobSchedule"].Items)
            {
                Console.WriteLine("Entry: {0}, last run {1}, run at next opportunity {2}", item.Title, item["LastRunDateTime"], item["RunAtNextOpportunity"]);
            }
            Console.WriteLine();
        }

        public static void Print(SPSite site)
        {
            foreach (SPList list in site.RootWeb.Lists)
            {
                Console.WriteLine("List: " + list.Title);
            }
            foreach (SPListItem template in site.RootWeb.Lists["List Template Gallery"].Items)
            {
                Console.WriteLine("Template: " + template.Title);
            }
            foreach (SPJobDefinition job in site.WebApplication.JobDefinitions)
            {
                Console.WriteLine("Job: {0} ({1}), every {2} minutes", job.Name, job.Title, ((SPMinuteSchedule)job.Schedule).Interval);
            }
            Console.WriteLine();
        }
    }

    // A job for schedule.json to start: it says that it was started, and for whom
    public class Greeter
    {
        private readonly string name;

        public Greeter(string name)
        {
            this.name = name;
        }

        public void Greet()
        {
            Console.WriteLine("Greeter started for " + name);
        }
    }
}
