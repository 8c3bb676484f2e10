/*
 * Checks what activating and deactivating the feature leaves on a new site collection: its list
 * templates, its root web's lists and its web application's timer jobs.
 */
using System.Linq;
using Example;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace Tests
{
    public class FeatureTests
    {
        [Fact]
        public void ActivationAddsTheTemplateTheListAndTheJobOnceEach()
        {
            // CreateSite makes a new web application each time, so jobs from other tests never
            // count here.
            SPSite site = Program.CreateSite();
            Program.Activate(site);
            // Activating twice checks that a repeated activation adds nothing a second time.
            Program.Activate(site);

            Assert.Equal(new[] { "TimerJobSchedule" }, Templates(site));
            Assert.Equal(new[] { "List Template Gallery", "TimerJobSchedule" }, Lists(site));
            SPJobDefinition job = Assert.Single(site.WebApplication.JobDefinitions);
            Assert.Equal("TimerJobScheduler", job.Name);
            Assert.Equal(2, Assert.IsType<SPMinuteSchedule>(job.Schedule).Interval);
        }

        [Fact]
        public void DeactivationRemovesTheTemplateTheListAndTheJob()
        {
            SPSite site = Program.CreateSite();
            Program.Activate(site);
            Program.Deactivate(site);

            Assert.Empty(Templates(site));
            Assert.Equal(new[] { "List Template Gallery" }, Lists(site));
            Assert.Empty(site.WebApplication.JobDefinitions);
        }

        private static string[] Templates(SPSite site)
        {
            // Templates are the gallery's items, each titled with its file name without the
            // extension.
            return site.RootWeb.Lists["List Template Gallery"].Items.Select(i => i.Title).ToArray();
        }

        private static string[] Lists(SPSite site)
        {
            return site.RootWeb.Lists.Cast<SPList>().Select(l => l.Title).ToArray();
        }
    }
}
