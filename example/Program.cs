// Plays SharePoint's part for the feature, and no more: a web application with one site
// collection, on which the feature is activated and deactivated as SharePoint does it.
using System;
using System.Reflection;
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
}
