/*
 * This timer job reopens the site collection whose ID is stored under SiteId and reads the
 * TimerJobSchedule list in its root web. Each enabled row is checked to see whether it is due. A
 * due row names an assembly, a class, up to four string constructor arguments and a parameterless
 * method, which reflection loads, constructs and starts on a new thread. Execute opens the site
 * and calls RunScheduleJobs, which walks the rows. RunTheTimerJobInstance chains GetAssembly,
 * GetClass, GetClassInstance and GetMethod, and InvokingMethod carries the method and instance
 * onto the thread. After each due attempt, whether or not the job starts, the row gets a
 * LastRunDateTime stamp and its RunAtNextOpportunity flag is cleared.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace TalsaLio.Utilities
{
    public class TimerJobScheduler : SPJobDefinition
    {
        /// <summary>
        /// Set inside Execute and disposed in its finally; RunScheduleJobs reads Web, so it only
        /// works while Execute is running.
        /// </summary>
        private SPSite Site;
        private SPWeb Web;

        /// <summary>
        /// SharePoint needs a parameterless constructor to load persisted job definitions.
        /// </summary>
        public TimerJobScheduler()
            : base()
        { }

        public TimerJobScheduler(string psJobName, SPService service, SPServer server, SPJobLockType targetType)
            : base(psJobName, service, server, targetType)
        { }

        /// <summary>
        /// No specific server is given, and SPJobLockType.Job lets only one server run each firing.
        /// </summary>
        public TimerJobScheduler(string psJobName, SPWebApplication webApplication)
            : base(psJobName, webApplication, null, SPJobLockType.Job)
        {
            this.Title = "TimerJobScheduler";
        }

        /// <summary>
        /// contentDbId is not used; the site comes from the SiteId property that the feature
        /// receiver stored.
        /// </summary>
        public override void Execute(Guid contentDbId)
        {
            Site = null;
            Web = null;
       
            try
            {
                SPWebApplication webApplication = (SPWebApplication)this.Parent;
                Site = webApplication.Sites[(Guid)this.Properties["SiteId"]];
                Web = Site.RootWeb;

                RunScheduleJobs();

            }
            finally
            {
                // Runs even when RunScheduleJobs throws, so both objects are released on failure
                // too.
                if (Site != null)
                {
                    Site.Dispose();
                }
                if (Web != null)
                {
                    Web.Dispose();
                }
            }
        }

        public void RunScheduleJobs()
        {
            bool DayMatched;
            bool HourMatched;

            // Now is used for the hour key and the LastRunDateTime stamp. Today is the English
            // weekday name, such as Monday, and Hour is 0 to 23 with no leading zero, such as 9,
            // matching Get24HourString's output.
            DateTime Now = DateTime.Now;
            string Today = DateTime.Now.DayOfWeek.ToString();
            string Hour = DateTime.Now.Hour.ToString();
            string TodayDateHourString = Now.ToString("yyyyMMddHH");

            SPList list = Web.Lists["TimerJobSchedule"];
            foreach (SPListItem item in list.Items)
            {
                DayMatched = false;
                HourMatched = false;

                // Status is compared case-insensitively; a row with a null or other value is
                // skipped.
                if (item["Status"] != null && item["Status"].ToString().ToLower() == "enabled")
                {
                    try
                    {
                        // A missing or unparsable flag throws here, and the outer catch skips the
                        // row without stamping it.
                        bool RunAtNextOpportunity = bool.Parse(item["RunAtNextOpportunity"].ToString());

                        if (RunAtNextOpportunity == false)
                        {
                            // A row already stamped in the current clock hour is not due. Because
                            // the job fires about every two minutes, this keeps a scheduled row to
                            // one run per hour.
                            if (LastRunDateTimeShortString(item) != TodayDateHourString)
                            {
                                // SharePoint multi-choice values look like ;#Monday;#Friday;#.
                                // Replacing ;# with # and splitting gives the pieces empty,
                                // Monday, Friday and empty, and the empty pieces are skipped.
                                string[] DaysToRun = item["DaysToRun"].ToString().Replace(";#", "#").Split('#');
                                foreach (string dayOfRun in DaysToRun)
                                {
                                    if (dayOfRun != "")
                                    {
                                        if (dayOfRun == Today)
                                        {
                                            DayMatched = true;
                                            break;
                                        }
                                    }
                                }

                                // Hour choices such as 2pm are turned into 14 by Get24HourString
                                // before being compared with Hour.
                                string[] HoursToRun = item["HoursToRun"].ToString().Replace(";#", "#").Split('#');
                                foreach (string hourOfRun in HoursToRun)
                                {
                                    if (hourOfRun != "")
                                    {
                                        if (Get24HourString(hourOfRun) == Hour)
                                        {
                                            HourMatched = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // RunAtNextOpportunity ignores the day, the hour and the last-run check.
                        if ((DayMatched && HourMatched) || RunAtNextOpportunity == true)
                        {
                            try
                            {
                                // Errors from the reflection chain are caught so the finally still
                                // runs, which means a failed start is also recorded as a run.
                                RunTheTimerJobInstance(item);
                            }
                            catch (Exception ex)
                            {

                            }
                            finally
                            {
                                // Writes the current time and clears the flag; SystemUpdate saves
                                // the row without changing its Modified and Editor values.
                                item.Web.AllowUnsafeUpdates = true;
                                item["LastRunDateTime"] = Now.ToString();
                                item["RunAtNextOpportunity"] = 0;
                                item.SystemUpdate();
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Each helper returns null on failure, and this method turns that null into an exception
        /// naming the step. The method is only started on a new thread, not awaited, so its own
        /// errors never reach here.
        /// </summary>
        private void RunTheTimerJobInstance(SPListItem Item)
        {
            System.Reflection.Assembly ThisJobsAssembly = GetAssembly(Item["Assembly"].ToString());
            if (ThisJobsAssembly == null)
            {
                throw new Exception("TimerJobInstance has Failed at GetAssembly");
            }

            Type ThisJobsClassType = GetClass(ThisJobsAssembly, Item["Class"].ToString());
            if (ThisJobsClassType == null)
            {
                throw new Exception("TimerJobInstance has Failed at GetClass");
            }

            // If building the arguments throws, construction falls back to no arguments.
            object[] constructorParams = new object[] { };
            if (Item["ConstructorParameter1"] != null && Item["ConstructorParameter1"].ToString() != "")
            {
                try
                {
                    constructorParams = BuildConstructorParams(Item);
                }
                catch
                {
                    constructorParams = new object[] { };
                }
            }

            // With CreateInstance and an empty member name, InvokeMember calls the constructor
            // that matches the arguments, which are all strings.
            object ThisJobsInstance = GetClassInstance(ThisJobsClassType, "", System.Reflection.BindingFlags.CreateInstance, null, null, constructorParams);
            if (ThisJobsInstance == null)
            {
                throw new Exception("TimerJobInstance has Failed at GetClassInstance");
            }

            // Type.GetMethod(name) finds only public methods; overloads cause
            // AmbiguousMatchException, which GetMethod turns into null. Invoke passes no
            // arguments, so the method must take none.
            System.Reflection.MethodInfo ThisJobsMethod = GetMethod(ThisJobsClassType, Item["Method"].ToString());
            if (ThisJobsMethod == null)
            {
                throw new Exception("TimerJobInstance has Failed at GetMethod");
            }

            InvokingMethod invokingMethod = new InvokingMethod(ThisJobsMethod, ThisJobsInstance);
            System.Threading.Thread thJob = new System.Threading.Thread(invokingMethod.Invoke);
            thJob.Name = Item["Title"].ToString();
            thJob.Start();
        }

        private System.Reflection.Assembly GetAssembly(string AssemblyName)
        {
            try
            {
                // Assembly.Load expects an assembly display name, such as a full name with
                // Version, Culture and PublicKeyToken.
                return System.Reflection.Assembly.Load(AssemblyName);
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        private Type GetClass(System.Reflection.Assembly ThisJobsAssembly, string ClassName)
        {
            try
            {
                // ClassName must include the namespace; an unknown name returns null.
                return ThisJobsAssembly.GetType(ClassName);
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        private object GetClassInstance(Type ThisJobsClassType, string memberName, System.Reflection.BindingFlags bindingFlags, System.Reflection.Binder binder, object target, object[] parameters)
        {
            try
            {
                return ThisJobsClassType.InvokeMember(memberName, bindingFlags, binder, target, parameters);
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        private System.Reflection.MethodInfo GetMethod(Type ThisJobsClassType, string MethodName)
        {
            try
            {
                return ThisJobsClassType.GetMethod(MethodName);
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Stops at the first missing or empty field, so later fields are ignored. For example,
        /// fields 1=a, 2 empty and 3=c give the single argument a.
        /// </summary>
        private object[] BuildConstructorParams(SPListItem Item)
        {
            string ConstructorParameter1;
            if (Item["ConstructorParameter1"] != null && Item["ConstructorParameter1"].ToString() != "")
            {
                ConstructorParameter1 = Item["ConstructorParameter1"].ToString();
            }
            else
            {
                return new object[] { };
            }

            string ConstructorParameter2;
            if (Item["ConstructorParameter2"] != null && Item["ConstructorParameter2"].ToString() != "")
            {
                ConstructorParameter2 = Item["ConstructorParameter2"].ToString();
            }
            else
            {
                return new object[] { ConstructorParameter1 };
            }

            string ConstructorParameter3;
            if (Item["ConstructorParameter3"] != null && Item["ConstructorParameter3"].ToString() != "")
            {
                ConstructorParameter3 = Item["ConstructorParameter3"].ToString();
            }
            else
            {
                return new object[] { ConstructorParameter1, ConstructorParameter2 };
            }

            string ConstructorParameter4;
            if (Item["ConstructorParameter4"] != null && Item["ConstructorParameter4"].ToString() != "")
            {
                ConstructorParameter4 = Item["ConstructorParameter4"].ToString();
            }
            else
            {
                return new object[] { ConstructorParameter1, ConstructorParameter2, ConstructorParameter3 };
            }

            return new object[] { ConstructorParameter1, ConstructorParameter2, ConstructorParameter3, ConstructorParameter4 };
        }

        /// <summary>
        /// Maps 12-hour labels to the text DateTime.Hour.ToString() produces, so 12am becomes 0 and
        /// 12pm becomes 12. An unknown label gives the empty string, which never equals Hour.
        /// </summary>
        private string Get24HourString(string SelectedHour)
        {
            switch (SelectedHour)
            {
                case "12am":
                    return "0";
                case "1am":
                    return "1";
                case "2am":
                    return "2";
                case "3am":
                    return "3";
                case "4am":
                    return "4";
                case "5am":
                    return "5";
                case "6am":
                    return "6";
                case "7am":
                    return "7";
                case "8am":
                    return "8";
                case "9am":
                    return "9";
                case "10am":
                    return "10";
                case "11am":
                    return "11";
                case "12pm":
                    return "12";
                case "1pm":
                    return "13";
                case "2pm":
                    return "14";
                case "3pm":
                    return "15";
                case "4pm":
                    return "16";
                case "5pm":
                    return "17";
                case "6pm":
                    return "18";
                case "7pm":
                    return "19";
                case "8pm":
                    return "20";
                case "9pm":
                    return "21";
                case "10pm":
                    return "22";
                case "11pm":
                    return "23";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Cuts the stored time down to yyyyMMddHH so it can be compared with the current hour key.
        /// The value was written with Now.ToString() and is parsed back with the same current
        /// culture. A row that has never run returns the empty string, which never matches.
        /// </summary>
        public string LastRunDateTimeShortString(SPListItem Item)
        {
            if (Item["LastRunDateTime"] != null)
            {
                return DateTime.Parse(Item["LastRunDateTime"].ToString()).ToString("yyyyMMddHH");
            }
            else return "";
        }
    }

    /// <summary>
    /// Holds the method and the instance so a parameterless ThreadStart can call them on the worker
    /// thread.
    /// </summary>
    public class InvokingMethod
    {
        System.Reflection.MethodInfo InvokeMethod;
        object InvokeInstance;

        public InvokingMethod(System.Reflection.MethodInfo ThisJobsMethod, object ThisJobsInstance)
        {
            InvokeMethod = ThisJobsMethod;
            InvokeInstance = ThisJobsInstance;
        }

        /// <summary>
        /// Errors from the job method are caught here, because an unhandled exception on a worker
        /// thread would end the process.
        /// </summary>
        public void Invoke()
        {
            try
            {
                InvokeMethod.Invoke(InvokeInstance, null);
            }
            catch (Exception ex)
            {

            }
        }
    }
}
