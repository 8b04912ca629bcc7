// Stand-in for SharePoint's server API, which can't be had here: only the members that BrideRio
// and its tool part use, set by the host program (example/) or by the tests.
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// The request's context; the host sets Current and its user.
    /// </summary>
    public class SPContext
    {
        public static SPContext Current { get; set; }
        public SPWeb Web { get; set; }
    }

    public class SPWeb
    {
        public SPUser CurrentUser { get; set; }
    }

    public class SPUser
    {
        public string LoginName { get; set; }
        public SPGroupCollection Groups { get; set; } = new SPGroupCollection();
    }

    public class SPGroupCollection : List<SPGroup> { }

    public class SPGroup
    {
        public string Name { get; set; }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPHttpUtility
    {
        public static string HtmlEncode(string value)
        {
            return HttpUtility.HtmlEncode(value);
        }

        public static string EcmaScriptStringLiteralEncode(string value)
        {
            return HttpUtility.JavaScriptStringEncode(value);
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public enum Storage
    {
        Shared
    }

    /// <summary>
    /// Marks a property that the host keeps between requests.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class WebPartStorageAttribute : Attribute
    {
        public WebPartStorageAttribute(Storage storage) { Storage = storage; }
        public Storage Storage { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class FriendlyNameAttribute : Attribute
    {
        public FriendlyNameAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }

    /// <summary>
    /// Name is "Browse", "Edit" or "Design".
    /// </summary>
    public class SPWebPartDisplayMode
    {
        public string Name { get; set; }
    }

    public class SPWebPartManager
    {
        public SPWebPartDisplayMode DisplayMode { get; set; }
    }

    /// <summary>
    /// A Panel with the web part's chrome (Mono's System.Web WebPart can't render, see NOTES).
    /// The host sets WebPartManager.
    /// </summary>
    public class WebPart : Panel
    {
        public PartChromeType ChromeType { get; set; }
        public SPWebPartManager WebPartManager { get; set; }

        public virtual ToolPart[] GetToolParts()
        {
            return new ToolPart[] { new WebPartToolPart() };
        }
    }

    public class ToolPane
    {
        public WebPart SelectedWebPart { get; set; }
    }

    /// <summary>
    /// A part of the tool pane. Its child controls are made at Init, before posted values load.
    /// </summary>
    public class ToolPart : Panel
    {
        public string Title { get; set; }
        public ToolPane ParentToolPane { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            EnsureChildControls();
        }

        public virtual void ApplyChanges() { }
    }

    public class WebPartToolPart : ToolPart { }
}
