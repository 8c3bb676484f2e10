/*
 * On activation, the receiver replaces the TimerJobSchedule list template in the root web's List
 * Template Gallery with a .stp file from the features folder. It then recreates the
 * TimerJobSchedule list from that template and registers a TimerJobScheduler job on the web
 * application that fires every two minutes. Deactivation deletes the list, the template and the
 * job. The Site and RootWeb fields are set at the start of each event handler, and the private
 * helpers read them. The template must be uploaded before GetListTemplate can find it.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.IO;
using TalsaLio.Utilities;

namespace TalsaLio.FeatureReceivers {
	class TimerJobSchedulerFeature : SPFeatureReceiver {

		/// <summary>
		/// Assigned by FeatureActivated, FeatureDeactivating and DeleteJob; the gallery and
		/// template helpers read these fields, so they only work after one of those has run.
		/// </summary>
		private SPSite Site;
    private SPWeb RootWeb;
    /// <summary>
    /// Passed as the job's Name at creation, and TimerJobScheduler also sets Title to the same
    /// text, so DeleteJob can match a job by either.
    /// </summary>
    private const string TimerJobName = "TimerJobScheduler";
    
    #region Event Handlers

		public override void FeatureInstalled(SPFeatureReceiverProperties properties) { }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties) { }

        public override void FeatureActivated(SPFeatureReceiverProperties properties){
            try {
                // The as cast gives null unless the feature is scoped to a site collection, and
                // the next line would then throw.
                Site = properties.Feature.Parent as SPSite;
                RootWeb = Site.RootWeb;

                // Clears any gallery item titled TimerJobSchedule; the upload below also
                // overwrites a file with the same name.
                DeleteListTemplateIfExist("TimerJobSchedule");
                AddListTemplateToGallery(SPUtility.GetGenericSetupPath(@"TEMPLATE\FEATURES\TalriRia\TimerJobSchedule.stp"));

                //Create TimerJobSchedule list
                try
                {
                    // An existing list with this title is deleted with all its items, so each
                    // activation starts with an empty schedule.
                    if (DoesListExist(RootWeb.Lists))
                    {
                        RootWeb.Lists["TimerJobSchedule"].Delete();
                    }

                    // If no custom template is named exactly TimerJobSchedule, GetListTemplate
                    // returns null, Add fails, and the catch below reports it.
                    RootWeb.Lists.Add("TimerJobSchedule", "This list contains Timer Job Schedules", GetListTemplate("TimerJobSchedule"));
                }
                catch (Exception ex)
                {
                    throw new Exception("The TimerJobSchedule list cannot be created. Delete this list then try again to reactivate this feature.");
                }

                // Removes earlier registrations first, so reactivating does not leave two jobs
                // with the same name.
                DeleteJob(properties);
                TimerJobScheduler scheduler = new TimerJobScheduler(TimerJobName, Site.WebApplication);
                // Execute reads this value to reopen the same site collection; Update below
                // persists it with the job.
                scheduler.Properties["SiteId"] = Site.ID;
                // Seconds 0 to 59 let the timer service start anywhere within the minute, and
                // Interval 2 gives about one run every two minutes.
                SPMinuteSchedule schedule = new SPMinuteSchedule();
                schedule.BeginSecond = 0;
                schedule.EndSecond = 59;
                schedule.Interval = 2;

                scheduler.Schedule = schedule;
                scheduler.Update();
            }
            catch (Exception ex){
                throw ex;
            }
        }

        /// <summary>
        /// Linear scan by exact Title; returns false for an empty collection.
        /// </summary>
        private bool DoesListExist(SPListCollection sPListCollection)
        {
            foreach (SPList l in sPListCollection)
                if (l.Title == "TimerJobSchedule")
                    return true;
            return false;
        }

		/// <summary>
		/// Deletes the list before its template and removes the job last.
		/// </summary>
		public override void FeatureDeactivating(SPFeatureReceiverProperties properties) {
            Site = properties.Feature.Parent as SPSite;
            RootWeb = Site.RootWeb;

            if (DoesListExist(RootWeb.Lists))
            {
                RootWeb.Lists["TimerJobSchedule"].Delete();
            }
            
            DeleteListTemplateIfExist("TimerJobSchedule");
      
			DeleteJob(properties);
		}

		/// <summary>
		/// A failing Delete on one matching job is ignored so the loop goes on to the others.
		/// </summary>
		public void DeleteJob(SPFeatureReceiverProperties properties) {
            Site = properties.Feature.Parent as SPSite;

            foreach (SPJobDefinition aJob in Site.WebApplication.JobDefinitions){
                if (aJob.Name == TimerJobName || aJob.Title == TimerJobName){
                    try
                    {
                        aJob.Delete();
                    }
                    catch (Exception ex)
                    {
                        
                    }
                }
            }
		}

		#endregion

        /// <summary>
        /// Returns the first custom template of the root web whose Name equals TemplateName
        /// exactly, or null when none does.
        /// </summary>
        private SPListTemplate GetListTemplate(string TemplateName)
        {
            try
            {
                foreach (SPListTemplate lt in Site.GetCustomListTemplates(RootWeb)){
                    if (lt.Name.ToString() == TemplateName){
                        return lt;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return null;
        }

        /// <summary>
        /// Matches gallery items by Title, not by file name; Count is read again on every pass.
        /// </summary>
        private void DeleteListTemplateIfExist(string TemplateName)
        {
            try {
                SPListItemCollection lc = Site.RootWeb.Lists["List Template Gallery"].Items;
              
                for (int i = 0; i <= lc.Count - 1; i++){
                    if (lc[i].Title.ToString() == TemplateName){
                        lc[i].Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reads the .stp from the server's disk and uploads it under its file name, with overwrite
        /// enabled.
        /// </summary>
        private void AddListTemplateToGallery(string templatePath){
            try{
                SPDocumentLibrary list = (SPDocumentLibrary)Site.RootWeb.Lists["List Template Gallery"];
                var templateFile = new FileInfo(templatePath);
                var fileContent = File.ReadAllBytes(templateFile.FullName);
                var destinationFile = list.RootFolder.Files.Add(templateFile.Name, fileContent, true);
                destinationFile.Update();
            }
            catch (Exception ex){
                throw ex;
            }
        }
    }
}
