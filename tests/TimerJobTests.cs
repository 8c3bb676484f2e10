/*
 * Drives the scheduler job through one tick of the timer service. The tests check which
 * TimerJobSchedule entries start a Recorder method, with which constructor parameters, and how
 * each entry's LastRunDateTime and RunAtNextOpportunity fields change. Started methods are awaited
 * by polling Recorder.Runs rather than expected at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Example;
using Microsoft.SharePoint;
using Xunit;

namespace Tests
{
    // A class for the schedule to start: it records the constructor parameters that it ran with
    public class Recorder
    {
        /// <summary>
        /// Static, so the runs of every test land in one queue; each test looks only for its own
        /// titles, as in "Soon,2".
        /// </summary>
        public static readonly ConcurrentQueue<string> Runs = new ConcurrentQueue<string>();
        private readonly string parameters;

        public Recorder(string first, string second)
        {
            parameters = first + "," + second;
        }

        public void Run()
        {
            Runs.Enqueue(parameters);
        }

        public void Fail()
        {
            // Enqueues before throwing, so a failing entry still shows that it was started.
            Runs.Enqueue(parameters);
            throw new InvalidOperationException(parameters);
        }
    }

    public class TimerJobTests
    {
        [Fact]
        public void AnEntryToRunAtTheNextOpportunityRunsWithItsParametersAndIsCleared()
        {
            SPSite site = Run(Entry("Soon", next: true));

            Assert.True(SpinWait.SpinUntil(() => Recorder.Runs.Contains("Soon,2"), 5000));
            Assert.IsType<DateTime>(Item(site, "Soon")["LastRunDateTime"]);
            Assert.Equal(false, Item(site, "Soon")["RunAtNextOpportunity"]);
        }

        [Fact]
        public void OnlyEnabledEntriesDueTodayAndThisHourRunAndEachOnlyOnceAnHour()
        {
            DateTime thisHour = DateTime.Today.AddHours(DateTime.Now.Hour);
            // Five entries are expected to keep their LastRunDateTime: NoStatus has no Status
            // field, Disabled is disabled, OtherDay and OtherHour fall outside today or this hour,
            // and RunThisHour already ran this hour.
            SPSite site = Run(Entry("NoStatus", status: null, next: true), Entry("Fails", next: true, method: "Fail"),
                Entry("Due"), Entry("RunThisHour", lastRun: thisHour.ToString()), Entry("Disabled", status: "Disabled", next: true),
                Entry("OtherDay", dayOffset: 1), Entry("OtherHour", hourOffset: 1), Entry("Missing", next: true, className: "Tests.Missing"));

            Assert.True(SpinWait.SpinUntil(() => Recorder.Runs.Contains("Due,2") && Recorder.Runs.Contains("Fails,2"), 5000));
            Assert.Null(Item(site, "NoStatus")["LastRunDateTime"]);
            Assert.Equal(thisHour, Item(site, "RunThisHour")["LastRunDateTime"]);
            Assert.Null(Item(site, "Disabled")["LastRunDateTime"]);
            Assert.Null(Item(site, "OtherDay")["LastRunDateTime"]);
            Assert.Null(Item(site, "OtherHour")["LastRunDateTime"]);
            // Missing names a class that does not exist, yet it is expected to be stamped and
            // cleared like an entry that ran.
            Assert.IsType<DateTime>(Item(site, "Missing")["LastRunDateTime"]);
            Assert.Equal(false, Item(site, "Missing")["RunAtNextOpportunity"]);
        }

        // A site collection after the web application's first, with the feature activated and the given
        // entries, after one tick of the timer service
        private static SPSite Run(params Dictionary<string, object>[] entries)
        {
            // The feature is activated only on this second site collection, so its entries are
            // found only if the job looks past the web application's first one.
            SPSite site = Program.CreateSite().WebApplication.Sites.Add();
            Program.Activate(site);
            Program.AddEntries(site, JsonSerializer.Serialize(entries));
            Program.RunJobs(site.WebApplication);
            return site;
        }

        // An enabled entry of the Recorder, due today at this hour unless told otherwise
        private static Dictionary<string, object> Entry(string title, string status = "Enabled", bool next = false, int dayOffset = 0, int hourOffset = 0, string className = "Tests.Recorder", string lastRun = null, string method = "Run")
        {
            int hour = (DateTime.Now.Hour + hourOffset) % 24;
            // Days and hours are written as ;#-delimited text: hour 0 gives "12am", 12 gives
            // "12pm", 15 gives "3pm", and a Monday gives ";#Monday;#".
            Dictionary<string, object> entry = new Dictionary<string, object>
            {
                { "Title", title }, { "Status", status }, { "RunAtNextOpportunity", next },
                { "DaysToRun", ";#" + DateTime.Now.AddDays(dayOffset).DayOfWeek + ";#" },
                { "HoursToRun", ";#" + (hour % 12 == 0 ? 12 : hour % 12) + (hour < 12 ? "am" : "pm") + ";#" },
                { "Assembly", "Tests" }, { "Class", className }, { "Method", method },
                { "ConstructorParameter1", title }, { "ConstructorParameter2", "2" }
            };
            if (status == null)
            {
                entry.Remove("Status");
            }
            // lastRun is text that the DateTime field parses back with Convert.ToDateTime, so
            // thisHour.ToString() comes back as thisHour.
            if (lastRun != null)
            {
                entry.Add("LastRunDateTime", lastRun);
            }
            return entry;
        }

        private static SPListItem Item(SPSite site, string title)
        {
            return site.RootWeb.Lists["TimerJobSchedule"].Items.Single(i => i.Title == title);
        }
    }
}
