using System.Collections.Generic;
using System.DirectoryServices;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;

namespace GalvoRix
{
    /// <summary>
    /// Facts about the current user.
    /// </summary>
    public class ArkContext
    {
        public static readonly ArkContext Instance = new ArkContext();

        /// <summary>
        /// Returns the cn of each directory group that the user is a member of. A null user means
        /// the current SharePoint user, without the domain prefix. A user who isn't found has no
        /// groups; a failed bind throws.
        /// </summary>
        public string[] GetADGroups(string user, string ADPath, string ADUsername, string ADPassword)
        {
            if (user == null)
                user = SPContext.Current.Web.CurrentUser.LoginName;
            if (user.IndexOf("\\") >= 0)
                user = user.Substring(user.IndexOf("\\") + 1);

            using (DirectoryEntry entry = new DirectoryEntry(ADPath, ADUsername, ADPassword))
            using (DirectorySearcher searcher = new DirectorySearcher(entry))
            {
                // Filter characters in the name are escaped, so the name only ever matches itself.
                searcher.Filter = "(sAMAccountName=" + Regex.Replace(user, @"[\\*()\0]", m => "\\" + ((int)m.Value[0]).ToString("x2")) + ")";
                searcher.PropertiesToLoad.Add("memberOf");
                SearchResult result = searcher.FindOne();
                List<string> groups = new List<string>();
                // Mono gives no value collection for a user without memberOf.
                if (result != null && result.Properties.Contains("memberOf"))
                {
                    // "CN=Sales,OU=Groups,DC=example,DC=com" gives "Sales".
                    foreach (string dn in result.Properties["memberOf"])
                        groups.Add(dn.Substring(dn.IndexOf('=') + 1).Split(',')[0]);
                }
                return groups.ToArray();
            }
        }
    }
}
