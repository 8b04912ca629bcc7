/*
 * Builds the tool-pane editor for a BrideRio part's redirect settings: target URL, delay, Active
 * Directory connection, and one of five condition types with their inputs. CreateChildControls
 * creates every input, seeds it from the selected part's current values, and wraps the Active
 * Directory and rule inputs in collapsible bordered sections. It also emits inline script so that
 * choosing a condition radio disables every condition box but its own. DefaultEnableDisable then
 * replays the checked radio's handler so the page opens in a matching state. ApplyChanges reads
 * the inputs back into the part, so it relies on CreateChildControls having already set the
 * fields.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

namespace GalvoRix {
    /// <summary>
    /// Editor shown in the tool pane for a BrideRio part. Its inputs are filled from the part's
    /// current values, and ApplyChanges writes them back.
    /// </summary>
    class GalvoRixActiveRedirectToolPart : ToolPart {
        /// <summary>
        /// These fields are assigned only in CreateChildControls and stay null until it runs;
        /// ApplyChanges and DefaultEnableDisable read them directly.
        /// </summary>
        protected TextBox ctlADUsername;
        protected TextBox ctlADPassword;
        protected TextBox ctlADPath;
        protected TextBox ctlRedirectURL;
        protected TextBox ctlRedirectCondition;
        protected RadioButton ctlCondEveryone;
        protected RadioButton ctlCondSimpleAD;
        protected RadioButton ctlCondSimpleSP;
        protected RadioButton ctlCondSimpleUsers;
        protected RadioButton ctlCondAdvanced;
        protected TextBox ctlSimpleAD;
        protected TextBox ctlSimpleSP;
        protected TextBox ctlSimpleUsers;
        protected TextBox ctlRedirectDelay;


        /// <summary>
        /// The cast throws if the pane's selected part is not a BrideRio.
        /// </summary>
        protected BrideRio MyWebPart {
            get { return (BrideRio)ParentToolPane.SelectedWebPart; }
        }

        /// <summary>
        /// Opens a bordered table and leaves its content cell open, so each call must be matched by
        /// AddSectionBottom after the section's controls. The element ids come from ID: for
        /// example, "ActiveDirectory" yields ActiveDirectory_Outer, ActiveDirectory_CollapseImage
        /// and ActiveDirectory_Content, and the link passes the same ID to ToggleSection.
        /// </summary>
        protected void AddSectionTitle(Panel MainPanel, string ID, string Title) {
            MainPanel.Controls.Add(new LiteralControl(@"
            <table id='" + ID + @"_Outer' border='0' cellspacing='0' cellpadding='0' style='margin-bottom: 20px;' width='90%'>
                <tr>
                    <td><a href='javascript:ToggleSection(""" + ID + @""")' style='text-decoration: none;'><img id='" + ID + @"_CollapseImage' src='/_layouts/images/collapseminus.gif' alt='Collapse / Expand Section: ' style='border-width: 0px; vertical-align: middle;' /><strong>" + Title + @"</strong></a></td>
                </tr>
                <tr>
                    <td id='" + ID + @"_Content' style='border: solid 1px #666666; padding: 10px;'>
            "));
        }

        /// <summary>
        /// Closes the cell, row and table left open by AddSectionTitle.
        /// </summary>
        protected void AddSectionBottom(Panel MainPanel) {
            MainPanel.Controls.Add(new LiteralControl(@"
                    </td>
                </tr>
            </table>"));
        }

        /// <summary>
        /// Sets the caption shown for this editor in the tool pane.
        /// </summary>
        public GalvoRixActiveRedirectToolPart() {
            Title = "GalvoRix.com Active Redirect Web Part";
        }

        protected override void CreateChildControls() {
            // Any exception, including the MyWebPart cast failing, is caught and passed to
            // PrintException; the controls added before the failure remain.
            try {
                base.CreateChildControls();
                ArkUI.Instance.AddJavaScript(this);

                this.Controls.Add(new LiteralControl("Redirect to URL:<br />"));
                this.Controls.Add(ctlRedirectURL = new TextBox() {
                      Text = MyWebPart.RedirectURL
                    , Width = Unit.Pixel(200)
                    , ID = "ctlRedirectURL"
                });
                this.Controls.Add(new LiteralControl(@"<br /><br />"));

                this.Controls.Add(new LiteralControl(@"Redirect after (seconds): "));
                // The integer delay is shown as text and is parsed back in ApplyChanges.
                this.Controls.Add(ctlRedirectDelay = new TextBox() {
                      Text = MyWebPart.RedirectDelay.ToString()
                    , Width = Unit.Pixel(75)
                    , ID = "ctlRedirectDelay"
                });
                this.Controls.Add(new LiteralControl(@"<br />(0 means redirect immediately) <br /><br />"));

                AddSectionTitle(this, "ActiveDirectory", "Active Directory Settings");
                this.Controls.Add(new LiteralControl("Active Directory Path<br />(e.g. LDAP://mydomain.mycompany.com:389<br />/DC=mydomain,DC=com):<br />"));
                this.Controls.Add(ctlADPath = new TextBox() {
                      Text = MyWebPart.ADPath
                    , Width = Unit.Pixel(200)
                    , ID = "ctlADPath"
                });
                this.Controls.Add(new LiteralControl(@"<br /><br />"));

                // The login boxes are created before being added so they can be placed inside the
                // two-cell table built below.
                ctlADUsername = new TextBox() {
                      Text = MyWebPart.ADUsername
                    , Width = Unit.Pixel(150)
                    , ID = "ctlADUsername"
                };
                // In Password mode ASP.NET does not render Text into the page, so the saved
                // password is never sent to the browser.
                ctlADPassword = new TextBox() {
                      Text = MyWebPart.ADPassword
                    , Width = Unit.Pixel(150)
                    , TextMode = TextBoxMode.Password
                    , ID = "ctlADPassword"
                };

                this.Controls.Add(new LiteralControl(@"Active Directory Login:<br />"));
                this.Controls.Add(new LiteralControl(@"<table border='0' cellspacing='0' cellpadding='0'><tr><td>Username:<br />"));
                this.Controls.Add(ctlADUsername);
                this.Controls.Add(new LiteralControl(@"</td><td>Password:<br />"));
                this.Controls.Add(ctlADPassword);
                this.Controls.Add(new LiteralControl(@"</td></tr></table>"));
                AddSectionBottom(this);

                AddSectionTitle(this, "RedirectionRules", "Redirection Rules");
                // All five radios share GroupName "CondType", so the browser lets only one be
                // checked. Each radio's Checked is derived from the part's ConditionType.
                this.Controls.Add(ctlCondEveryone = new RadioButton() {
                      Text = "Redirect Everyone (all users)"
                    , GroupName = "CondType"
                    , Checked = (MyWebPart.ConditionType == BrideRio.ConditionTypeEnum.Everyone)
                });
                this.Controls.Add(new LiteralControl("<br />"));

                // Each condition type after Everyone is followed by its own input box, indented
                // 20px, which OnClickCondType enables or disables.
                this.Controls.Add(ctlCondSimpleUsers = new RadioButton() {
                      Text = "Redirect Users (one per line):"
                    , GroupName = "CondType"
                    , Checked = (MyWebPart.ConditionType == BrideRio.ConditionTypeEnum.SimpleUsers)
                });
                this.Controls.Add(new LiteralControl("<br />"));
                ctlSimpleUsers = new TextBox()
                {
                    Text = MyWebPart.SimpleCondUsers
                    , Width = Unit.Pixel(250)
                    , Height = Unit.Pixel(100)
                    , TextMode = TextBoxMode.MultiLine
                    , Wrap = false
                };
                ctlSimpleUsers.Style[HtmlTextWriterStyle.MarginLeft] = "20px";
                this.Controls.Add(ctlSimpleUsers);
                // ClientID is read after the box is added to Controls, so the id is generated
                // within this tool part's control tree and matches the rendered element. Clicking
                // the radio runs OnClickCondType with that id.
                ctlCondSimpleUsers.Attributes.Add("onclick", @"OnClickCondType('" + ctlSimpleUsers.ClientID + @"')");
                this.Controls.Add(new LiteralControl("<br /><br />"));

                this.Controls.Add(ctlCondSimpleAD = new RadioButton() {
                      Text = "Redirect Active Directory Group:"
                    , GroupName = "CondType"
                    , Checked = (MyWebPart.ConditionType == BrideRio.ConditionTypeEnum.SimpleAD)
                });
                this.Controls.Add(new LiteralControl("<br />"));
                ctlSimpleAD = new TextBox()
                {
                    Text = MyWebPart.SimpleCondADGroup
                    , Width = Unit.Pixel(250)
                };
                ctlSimpleAD.Style[HtmlTextWriterStyle.MarginLeft] = "20px";
                this.Controls.Add(ctlSimpleAD);
                ctlCondSimpleAD.Attributes.Add("onclick", @"OnClickCondType('" + ctlSimpleAD.ClientID + @"')");
                this.Controls.Add(new LiteralControl("<br /><br />"));

                this.Controls.Add(ctlCondSimpleSP = new RadioButton()
                {
                      Text = "Redirect SharePoint Group:"
                    , GroupName = "CondType"
                    , Checked = (MyWebPart.ConditionType == BrideRio.ConditionTypeEnum.SimpleSP)
                });
                this.Controls.Add(new LiteralControl("<br />"));
                ctlSimpleSP = new TextBox()
                {
                    Text = MyWebPart.SimpleCondSPGroup
                    , Width = Unit.Pixel(250)
                };
                ctlSimpleSP.Style[HtmlTextWriterStyle.MarginLeft] = "20px";
                this.Controls.Add(ctlSimpleSP);
                ctlCondSimpleSP.Attributes.Add("onclick", @"OnClickCondType('" + ctlSimpleSP.ClientID + @"')");
                this.Controls.Add(new LiteralControl("<br /><br />"));

                this.Controls.Add(ctlCondAdvanced = new RadioButton()
                {
                      Text = "CAML-Style Redirect:"
                    , GroupName = "CondType"
                    , Checked = (MyWebPart.ConditionType == BrideRio.ConditionTypeEnum.Advanced)
                });
                this.Controls.Add(new LiteralControl("<br />"));
                ctlRedirectCondition = new TextBox() {
                      Text = MyWebPart.RedirectCondition
                    , Width = Unit.Pixel(250)
                    , Height = Unit.Pixel(200)
                    , TextMode = TextBoxMode.MultiLine
                    , Wrap = false
                };
                ctlRedirectCondition.Style[HtmlTextWriterStyle.MarginLeft] = "20px";
                this.Controls.Add(ctlRedirectCondition);
                ctlCondAdvanced.Attributes.Add("onclick", @"OnClickCondType('" + ctlRedirectCondition.ClientID + @"')");
                AddSectionBottom(this);

                // Emitted after all four condition boxes exist, so their ClientIDs can be written
                // into the script. The four ids are stored in page-level variables that
                // OnClickCondType uses: it disables all four, then re-enables the one passed in.
                this.Controls.Add(new LiteralControl(@"
                <script language='javascript' type='text/javascript'><!--
                ctlSimpleUsers = '" + ctlSimpleUsers.ClientID + @"';
                ctlSimpleAD = '" + ctlSimpleAD.ClientID + @"';
                ctlSimpleSP = '" + ctlSimpleSP.ClientID + @"';
                ctlRedirectCondition = '" + ctlRedirectCondition.ClientID + @"';

                function OnClickCondType(ToEnable) {
                    document.getElementById(ctlSimpleUsers).disabled = 'disabled';
                    document.getElementById(ctlSimpleAD).disabled = 'disabled';
                    document.getElementById(ctlSimpleSP).disabled = 'disabled';
                    document.getElementById(ctlRedirectCondition).disabled = 'disabled';
                    document.getElementById(ToEnable).disabled = '';
                }
                --></script>
                "));

                // Runs last so its script is added after the block above that defines
                // OnClickCondType.
                DefaultEnableDisable();
            } catch (Exception ex) {
                ArkUI.Instance.PrintException(this, ex);
            }
        }

        /// <summary>
        /// For each checked radio, appends a script that runs that radio's own onclick string. For
        /// example, with SimpleAD checked this emits a call to OnClickCondType with ctlSimpleAD's
        /// client id, leaving only that box enabled. The Everyone radio has no onclick and is not
        /// handled here, so when it is chosen no box is disabled.
        /// </summary>
        protected void DefaultEnableDisable() {
            if (ctlCondSimpleUsers.Checked) {
                this.Controls.Add(new LiteralControl(@"
                    <script language='javascript' type='text/javascript'><!--
                    " + ctlCondSimpleUsers.Attributes["onclick"] + @";
                    --></script>"));
            }
            if (ctlCondSimpleAD.Checked) {
                this.Controls.Add(new LiteralControl(@"
                    <script language='javascript' type='text/javascript'><!--
                    " + ctlCondSimpleAD.Attributes["onclick"] + @";
                    --></script>"));
            }

            if (ctlCondSimpleSP.Checked) {
                this.Controls.Add(new LiteralControl(@"
                    <script language='javascript' type='text/javascript'><!--
                    " + ctlCondSimpleSP.Attributes["onclick"] + @";
                    --></script>"));
            }

            if (ctlCondAdvanced.Checked) {
                this.Controls.Add(new LiteralControl(@"
                    <script language='javascript' type='text/javascript'><!--
                    " + ctlCondAdvanced.Attributes["onclick"] + @";
                    --></script>"));
            }
        }

        public override void ApplyChanges() {
            base.ApplyChanges();
            // The first checked radio wins, in this order: Advanced, SimpleAD, SimpleSP,
            // SimpleUsers, Everyone. If none is checked, the type falls back to Advanced.
            MyWebPart.ConditionType = ctlCondAdvanced.Checked ?
                      BrideRio.ConditionTypeEnum.Advanced
                    : ctlCondSimpleAD.Checked ?
                        BrideRio.ConditionTypeEnum.SimpleAD
                    : ctlCondSimpleSP.Checked ?
                        BrideRio.ConditionTypeEnum.SimpleSP
                    : ctlCondSimpleUsers.Checked ?
                        BrideRio.ConditionTypeEnum.SimpleUsers
                    : ctlCondEveryone.Checked ?
                        BrideRio.ConditionTypeEnum.Everyone
                    : BrideRio.ConditionTypeEnum.Advanced;

            int RedirectDelay = 0;
            // TryParse sets the value to 0 when it fails, so empty or non-numeric text such as
            // "abc" saves 0 (redirect immediately), while "5" saves 5. A negative entry such as
            // "-3" parses and is stored as -3.
            int.TryParse(ctlRedirectDelay.Text, out RedirectDelay);

            MyWebPart.RedirectDelay = RedirectDelay;
            // Every condition box is saved whatever type is selected, so the inputs for inactive
            // types keep their values for later.
            MyWebPart.SimpleCondUsers = ctlSimpleUsers.Text;
            MyWebPart.SimpleCondSPGroup = ctlSimpleSP.Text;
            MyWebPart.SimpleCondADGroup = ctlSimpleAD.Text;
            MyWebPart.RedirectCondition = ctlRedirectCondition.Text;
            MyWebPart.RedirectURL = ctlRedirectURL.Text;
            MyWebPart.ADUsername = ctlADUsername.Text;
            // A password box is sent to the browser empty, so it comes back empty unless retyped:
            // an empty box keeps the saved password.
            if (ctlADPassword.Text != "") {
                MyWebPart.ADPassword = ctlADPassword.Text;
            }
            MyWebPart.ADPath = ctlADPath.Text;

            // Re-emits the enable/disable script so the enabled box matches the selection just
            // applied.
            DefaultEnableDisable();
        }
    }
}
