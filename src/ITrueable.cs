/*
 * Declares a single check, IsTrue, given ADPath, ADUsername and ADPassword strings.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

namespace GalvoRix {
    public interface ITrueable {
        bool IsTrue(string ADPath, string ADUsername, string ADPassword);
    }
}
