// Stand-in for SharePoint's Microsoft.SharePoint.Utilities, and a type each for the namespaces
// Security, Workflow and WebControls, which the feature imports and doesn't use.
using System;
using System.IO;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        // SharePoint's setup folder is the running program's own folder; backslashes are read as folder separators
        public static string GetGenericSetupPath(string subdir)
        {
            return Path.Combine(AppContext.BaseDirectory, subdir.Replace('\\', Path.DirectorySeparatorChar));
        }
    }
}

namespace Microsoft.SharePoint.Security
{
    public sealed class SharePointPermissionAttribute : Attribute { }
}

namespace Microsoft.SharePoint.Workflow
{
    public class SPWorkflow { }
}

namespace Microsoft.SharePoint.WebControls
{
    public class SPControl { }
}
