// Stand-in for SharePoint's Microsoft.SharePoint.Utilities.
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
