using System;
using System.Web;
using System.Web.UI;

namespace GalvoRix
{
    /// <summary>
    /// Page output shared by the product's parts.
    /// </summary>
    public class ArkUI
    {
        public static readonly ArkUI Instance = new ArkUI();

        /// <summary>
        /// Adds the exception's details to the control's output. A license message is markup and
        /// is written as it is; everything else is encoded.
        /// </summary>
        public void PrintException(Control control, Exception x)
        {
            string message = x is LicenseException ? x.Message : HttpUtility.HtmlEncode(x.Message);
            control.Controls.Add(new LiteralControl(message + "<pre>" + HttpUtility.HtmlEncode(x.GetType().FullName + Environment.NewLine + x.StackTrace) + "</pre>"));
        }

        /// <summary>
        /// Adds ToggleSection(ID), which shows or hides the section ID_Content and switches its
        /// ID_CollapseImage between minus and plus.
        /// </summary>
        public void AddJavaScript(Control control)
        {
            control.Controls.Add(new LiteralControl(@"
            <script language='javascript' type='text/javascript'><!--
            function ToggleSection(ID) {
                var content = document.getElementById(ID + '_Content');
                var hide = content.style.display != 'none';
                content.style.display = hide ? 'none' : '';
                document.getElementById(ID + '_CollapseImage').src = '/_layouts/images/' + (hide ? 'collapseplus.gif' : 'collapseminus.gif');
            }
            --></script>
            "));
        }
    }
}
