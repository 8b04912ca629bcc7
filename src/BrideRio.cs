/*
 * Decides on each request whether to send the current user to a configured URL, then redirects at
 * once, schedules a client-side redirect, or shows a status message outside browse mode.
 * CreateChildControls checks the license and the URL, then calls ShouldRedirect, which dispatches
 * on ConditionType to a match against everyone, one AD group, one SharePoint group, a user list,
 * or an XML condition tree. For the XML case, UserFilter parses RedirectCondition into nested
 * Operator objects with Condition objects as leaves. Evaluation walks that tree recursively
 * through ITrueable.IsTrue, passing the AD path and credentials down to each leaf.
 */
using System;
using System.Web;
using System.Linq;
using System.Xml;
using System.Text;
using System.Management;
using System.Security;
using System.ComponentModel;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Configuration.Install;
using System.Xml.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls.WebParts;

using Microsoft.Win32;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;

namespace GalvoRix
{
    /// <summary>
    /// BrideRio
    /// </summary>
    [XmlRoot(Namespace = "GalvoRix")]
    [DisplayName("GalvoRix.com Active Redirect Web Part")]
    [Category("GalvoRix.com")]
    public class BrideRio : Microsoft.SharePoint.WebPartPages.WebPart
    {
        /// <summary>
        /// ShouldRedirect has a case for each of these values; its default branch returns false
        /// only for a value outside the enum.
        /// </summary>
        public enum ConditionTypeEnum
        {
            Everyone,
            SimpleAD,
            SimpleSP,
            SimpleUsers,
            Advanced
        }

        /// <summary>
        /// Shared storage keeps one value of each property for all users of the page, so every
        /// visitor is tested against the same settings.
        /// </summary>
        [Browsable(true)]
        [Category("BrideRio")]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("Condition Type")]
        public ConditionTypeEnum ConditionType { get; set; }

        /// <summary>
        /// Zero selects a server-side redirect; any other value is multiplied by 1000 for
        /// setTimeout, so 5 becomes a 5000 ms delay.
        /// </summary>
        [Category("BrideRio")]
        [Browsable(true)]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("Redirect Delay (sec)")]
        public int RedirectDelay { get; set; }

        /// <summary>
        /// A null or empty value stops CreateChildControls with a configuration message before any
        /// condition is evaluated.
        /// </summary>
        [Browsable(true)]
        [Category("BrideRio")]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("Redirect URL")]
        public string RedirectURL { get; set; }
        
        /// <summary>
        /// These three AD settings are passed unchanged to GetADGroups in the SimpleAD case and to
        /// every leaf in the Advanced tree.
        /// </summary>
        [Browsable(true)]
        [Category("BrideRio")]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("AD Path")]
        public string ADPath { get; set; }

        [Browsable(true)]
        [Category("BrideRio")]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("AD Username")]
        public string ADUsername { get; set; }

        [Browsable(true)]
        [Category("BrideRio")]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("AD Password")]
        public string ADPassword { get; set; }

        /// <summary>
        /// Parsed only when ConditionType is Advanced; the root element must be and, or, not or
        /// where.
        /// </summary>
        [Browsable(true)]
        [Category("BrideRio")]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("Redirect Condition")]
        public string RedirectCondition { get; set; }

        [Browsable(true)]
        [Category("BrideRio")]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("Redirect Active Directory Group")]
        public string SimpleCondADGroup { get; set; }

        /// <summary>
        /// Entries may be separated by newlines, commas or semicolons; empty entries are dropped
        /// when splitting.
        /// </summary>
        [Browsable(true)]
        [Category("BrideRio")]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("Redirect Users (comma separated)")]
        public string SimpleCondUsers { get; set; }

        [Browsable(true)]
        [Category("BrideRio")]
        [WebPartStorage(Storage.Shared)]
        [FriendlyName("Redirect SharePoint Group")]
        public string SimpleCondSPGroup { get; set; }

        #region Render

        /// <summary>
        /// Returns true when the current user satisfies the configured condition type.
        /// </summary>
        protected bool ShouldRedirect()
        {
            switch (ConditionType)
            {
                case ConditionTypeEnum.Everyone:
                    return true;

                case ConditionTypeEnum.Advanced:
                    // The XML is parsed again on every call, and malformed text throws an
                    // exception that ends up in the catch of CreateChildControls.
                    UserFilter uf = new UserFilter();
                    uf.ParseXML(RedirectCondition);
                    return uf.IsTrue(ADPath, ADUsername, ADPassword);

                case ConditionTypeEnum.SimpleAD:
                    string[] adGroups = ArkContext.Instance.GetADGroups(null, ADPath, ADUsername, ADPassword);
                    foreach (string s in adGroups)
                    {
                        // Only the returned group name is trimmed; the configured name is just
                        // lowercased, so it must be entered without surrounding spaces.
                        if (s.ToLower().Trim() == SimpleCondADGroup.ToLower())
                            return true;
                    }
                    return false;

                case ConditionTypeEnum.SimpleSP:
                    // Uses the SharePoint groups of the current user in the current web.
                    SPGroupCollection spGroups = SPContext.Current.Web.CurrentUser.Groups;
                    foreach (SPGroup spg in spGroups)
                    {
                        if (spg.Name.ToLower().Trim() == SimpleCondSPGroup.ToLower())
                            return true;
                    }
                    return false;

                case ConditionTypeEnum.SimpleUsers:
                    // For example, "alice, dom\bob;carol" splits into "alice", " dom\bob" and
                    // "carol"; each entry is trimmed only at comparison.
                    string[] users = SimpleCondUsers.Split(new string[] { Environment.NewLine, ",", ";" }, StringSplitOptions.RemoveEmptyEntries);
                    string username = SPContext.Current.Web.CurrentUser.LoginName.ToLower();
                    // Strips everything up to the first backslash, so "DOM\Alice" becomes "alice";
                    // a list entry written as "dom\bob" therefore never matches "bob".
                    if(username.IndexOf("\\") >= 0)
                        username = username.Substring(username.IndexOf("\\") + 1);

                    foreach (string s in users)
                    {
                        if (s.ToLower().Trim() == username)
                            return true;
                    }
                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Steps run in order: license check, chrome removal, URL check, condition test, then a
        /// redirect or a status message depending on display mode.
        /// </summary>
        protected override void CreateChildControls()
        {
            try
            {
                #region License validation
                // A failed check throws, and the outer catch shows a generic message and passes
                // the exception to ArkUI.Instance.PrintException.
                if (!LicenseManager.Instance.ValidateKey("ActiveRedirectWebPart"))
                    throw new LicenseException("<strong><u>Your trial license has expired.</u> Please purchase a valid license from http://www.galvorix.example/ if you wish to continue using this product.</strong>");
                #endregion

                // Wrapped in its own try so that a failure to hide the chrome does not stop the
                // rest of the rendering.
                try { ChromeType = PartChromeType.None; } catch { }
                base.CreateChildControls();



                if (RedirectURL == null || RedirectURL == "")
                {
                    Controls.Add(new LiteralControl("<strong>You have not configured this web part yet. Redirect URL is missing. Please modify this web part's properties.</strong><br /><br />"));
                    return;
                }

                if (ShouldRedirect())
                {
                    // Redirects happen only in browse mode, so the page can still be edited in
                    // edit or design mode, where a status message is shown instead.
                    if (WebPartManager.DisplayMode.Name.ToLower() == "browse")
                    {
                        // A query string of noredirect=true, compared case-sensitively, skips the
                        // redirect and leaves the page to render without anything added.
                        if (Page.Request.QueryString["noredirect"] != "true")
                        {
                            if (RedirectDelay == 0)
                            {
                                // A zero delay sends an immediate server-side redirect.
                                Page.Response.Redirect(RedirectURL);
                                Page.Response.End();
                            }
                            else
                            {
                                // The URL is encoded as a JavaScript string literal so that quotes
                                // in it cannot end the string; a delay of 3 gives setTimeout(...,
                                // 3000).
                                Controls.Add(new LiteralControl(@"
                                <script language='javascript' type='text/javascript'><!--
                                setTimeout(function() { window.location = '" + SPHttpUtility.EcmaScriptStringLiteralEncode(RedirectURL) + @"'; }, " + (RedirectDelay * 1000) + @");
                                --></script>
                                "));
                            }
                        }        
                    }
                    else
                        Controls.Add(new LiteralControl("<strong>The condition is validated and SATISFIED for the current user.<br /><br />The redirect is not executed while in edit or design mode.<br /><br />If you exist edit mode, the web part will redirect the current user to " + SPHttpUtility.HtmlEncode(RedirectURL) + "</strong><br /><br />"));
                }
                else
                {
                    // In browse mode a failed condition adds nothing, so the part is invisible to
                    // the user.
                    if (WebPartManager.DisplayMode.Name.ToLower() != "browse")
                        Controls.Add(new LiteralControl("<strong>The condition is validated but NOT SATISFIED for the current user.<br /><br />The redirect is not executed while in edit or design mode.<br /><br />If you exist edit mode, the web part will NOT redirect the current user</strong><br /><br />"));
                }
            }
            catch (Exception x)
            {
                // Catches failures from the license check, XML parsing, AD lookup and group access
                // alike.
                Controls.Add(new LiteralControl("<strong>Unable to render the web part. Please open properties and review the settings.</strong><br /><br />"));
                ArkUI.Instance.PrintException(this, x);
            }
        }

        /// <summary>
        /// Puts the standard tool part first and the custom tool part second in the returned array.
        /// </summary>
        public override ToolPart[] GetToolParts()
        {
            ToolPart[] toolparts = new ToolPart[2];
            toolparts[0] = new WebPartToolPart();
            toolparts[1] = new GalvoRixActiveRedirectToolPart();
            return toolparts;
        }
        #endregion
    }

    #region Operator / Condition code
    /// <summary>
    /// Holds the root Operator of a parsed condition; ParseXML must be called before IsTrue or
    /// ToString, since RootOp is unset until then.
    /// </summary>
    public class UserFilter : ITrueable
    {
        public Operator RootOp { get; set; }

        public void ParseXML(string xml)
        {
            XmlDocument doc = new XmlDocument();
            // A null resolver keeps the parser from fetching external DTDs or entities referenced
            // by the condition text.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            this.RootOp = new Operator();
            // The first child of the document becomes the root, so the text must begin directly
            // with the root element; a leading XML declaration arrives as a node named "xml" and
            // is rejected.
            this.RootOp.ParseXML(doc.ChildNodes[0]);
        }

        public bool IsTrue(string ADPath, string ADUsername, string ADPassword)
        {
            return RootOp.IsTrue(ADPath, ADUsername, ADPassword);
        }

        public override string ToString()
        {
            return RootOp.ToString();
        }

    }


    public class Operator : ITrueable
    {
        public const string OP_AND = "and";
        public const string OP_OR = "or";
        public const string OP_NOT = "not";

        public List<ITrueable> Children { get; set; }
        public string OperatorName { get; set; }

        public Operator()
        {
            // A root named where keeps this default, so it behaves as OR over its children.
            this.OperatorName = Operator.OP_OR;
            this.Children = new List<ITrueable>();
        }

        /// <summary>
        /// Recursively builds the tree: child elements named and, or or not become nested
        /// operators, and every other child node, including comments, must be adgroup or spgroup or
        /// Condition.ParseXML throws.
        /// </summary>
        public void ParseXML(XmlNode node)
        {
            string name = node.LocalName.ToLower();
            if (name == Operator.OP_AND || name == Operator.OP_OR || name == Operator.OP_NOT)
                this.OperatorName = name;
            else if(name != "where")
                throw new ArgumentException("Invalid operation name: " + name);

            foreach (XmlNode inner in node.ChildNodes)
            {
                string childname = inner.LocalName.ToLower();
                if (childname == Operator.OP_AND || childname == Operator.OP_OR || childname == Operator.OP_NOT)
                {
                    Operator child = new Operator();
                    child.ParseXML(inner);
                    this.Children.Add(child);
                }
                else
                {
                    Condition child = new Condition();
                    child.ParseXML(inner);
                    this.Children.Add(child);
                }
            }
        }


        /// <summary>
        /// Stops at the first child that decides the result, which skips later AD lookups. With no
        /// children, and gives true, or gives false and not gives true; not with children A and B
        /// means neither A nor B is true.
        /// </summary>
        public bool IsTrue(string ADPath, string ADUsername, string ADPassword)
        {
            switch (OperatorName)
            {
                case OP_AND:
                    foreach (ITrueable t in Children)
                    {
                        if (t.IsTrue(ADPath, ADUsername, ADPassword) == false)
                            return false;
                    }
                    return true;

                case OP_OR:
                    foreach (ITrueable t in Children)
                    {
                        if (t.IsTrue(ADPath, ADUsername, ADPassword) == true)
                            return true;
                    }
                    return false;

                case OP_NOT:
                    foreach (ITrueable t in Children)
                    {
                        if (t.IsTrue(ADPath, ADUsername, ADPassword) == true)
                            return false;
                    }
                    return true;

                default:
                    // Reached only if OperatorName was assigned from outside, since ParseXML
                    // stores only the three valid names.
                    throw new ArgumentException("Invalid operation name: " + this.OperatorName);
            }
        }

        /// <summary>
        /// Rebuilds tag text from parsed values, so names come out lowercased and a where root
        /// prints as or.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<" + this.OperatorName + ">" + Environment.NewLine);

            foreach (ITrueable t in Children)
                sb.Append(t.ToString());
            
            sb.Append("</" + this.OperatorName + ">" + Environment.NewLine);

            return sb.ToString();
        }
    }

    /// <summary>
    /// Leaf of the condition tree that tests membership in one AD group or one SharePoint group.
    /// </summary>
    public class Condition : ITrueable
    {
        public const string COND_AD_GROUP = "adgroup";
        public const string COND_SP_GROUP = "spgroup";

        /// <summary>
        /// A Condition that was never parsed keeps this null name, and its IsTrue falls to the
        /// default branch and throws.
        /// </summary>
        public const string COND_NULL = null;

        public string ConditionName { get; set; }
        public string ConditionParam { get; set; }

        public Condition()
        {
            ConditionName = Condition.COND_NULL;
        }

        public void ParseXML(XmlNode node)
        {
            string name = node.LocalName.ToLower();
            if (name == Condition.COND_AD_GROUP || name == Condition.COND_SP_GROUP)
                this.ConditionName = name;
            else
                throw new ArgumentException("Invalid condition name: " + name);

            // The inner text is lowercased but not trimmed, so " Sales " is stored as " sales "
            // and never matches a group named "sales".
            this.ConditionParam = node.InnerText.ToLower();
        }


        public bool IsTrue(string ADPath, string ADUsername, string ADPassword)
        {
            switch (this.ConditionName)
            {
                case Condition.COND_AD_GROUP:
                    // Each adgroup leaf makes its own GetADGroups call.
                    string[] adGroups = ArkContext.Instance.GetADGroups(null, ADPath, ADUsername, ADPassword);
                    foreach (string s in adGroups)
                    {
                        if (s.ToLower() == ConditionParam)
                            return true;
                    }
                    return false;

                case Condition.COND_SP_GROUP:
                    // Group names are lowercased but not trimmed before they are compared with the
                    // parameter.
                    foreach (SPGroup group in SPContext.Current.Web.CurrentUser.Groups)
                    {
                        if (group.Name.ToLower() == ConditionParam)
                            return true;
                    }
                    return false;

                default:
                    throw new ArgumentException("Invalid condition name: " + this.ConditionName);
            }
        }

        public override string ToString()
        {
            // Produces a single element holding the lowercased parameter, so the output can differ
            // in case from the original XML.
            return "<" + ConditionName + ">" + ConditionParam + "</" + ConditionName + ">" + Environment.NewLine;
        }
    }
    #endregion
}
