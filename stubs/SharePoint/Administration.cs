// Stand-in for SharePoint's Microsoft.SharePoint.Administration: a web application in memory
// that holds site collections and timer job definitions; no timer service runs them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum SPJobLockType { None, ContentDatabase, Job }

    public class SPService { }

    public class SPServer { }

    public class SPWebApplication
    {
        internal readonly List<SPJobDefinition> jobs = new List<SPJobDefinition>();

        public SPWebApplication()
        {
            Sites = new SPSiteCollection(this);
        }

        public SPSiteCollection Sites { get; private set; }

        // A snapshot, so that a job can be deleted while the jobs are enumerated
        public IEnumerable<SPJobDefinition> JobDefinitions
        {
            get { return jobs.ToArray(); }
        }
    }

    public class SPSiteCollection
    {
        private readonly List<SPSite> sites = new List<SPSite>();
        private readonly SPWebApplication webApplication;

        internal SPSiteCollection(SPWebApplication webApplication)
        {
            this.webApplication = webApplication;
        }

        public SPSite this[int index]
        {
            get { return sites[index]; }
        }

        public SPSite this[Guid id]
        {
            get { return sites.Single(s => s.ID == id); }
        }

        public SPSite Add()
        {
            SPSite site = new SPSite(webApplication);
            sites.Add(site);
            return site;
        }
    }

    public abstract class SPSchedule { }

    public class SPMinuteSchedule : SPSchedule
    {
        public int BeginSecond { get; set; }
        public int EndSecond { get; set; }
        public int Interval { get; set; }
    }

    // The stand-in keeps jobs on web applications only
    public class SPJobDefinition
    {
        public SPJobDefinition()
        {
            Properties = new Hashtable();
        }

        /// <summary>
        /// In both constructors the server and lock type are dropped; SharePoint keeps them on the
        /// job as its Server and LockType.
        /// </summary>
        public SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType)
            : this()
        {
            Name = name;
            Parent = service;
        }

        public SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType)
            : this()
        {
            Name = name;
            Parent = webApplication;
        }

        public string Name { get; set; }
        public string Title { get; set; }
        public object Parent { get; private set; }
        public SPSchedule Schedule { get; set; }
        public Hashtable Properties { get; private set; }

        // Registers the job, once, with the web application it was made for
        public void Update()
        {
            // A job made for a service fails here with an InvalidCastException, as it does in
            // Delete, whereas SharePoint saves such a job under its service.
            SPWebApplication webApplication = (SPWebApplication)Parent;
            if (!webApplication.jobs.Contains(this))
            {
                webApplication.jobs.Add(this);
            }
        }

        public void Delete()
        {
            ((SPWebApplication)Parent).jobs.Remove(this);
        }

        public virtual void Execute(Guid targetInstanceId) { }
    }
}
