/*
 * Tests BrideRio's redirect decision, its condition filter and its tool pane, all without a
 * SharePoint server. Probe exposes the decision as Decide. SignIn replaces the static
 * SPContext.Current with a user and plain group names. Render runs a control through a whole page
 * life cycle and returns the HTML. Pane binds BrideRio's own tool part to a chosen part. Filter
 * parses and evaluates an XML condition.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using GalvoRix;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Xunit;

// The parts read the static SPContext.Current, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PartTests
{
    /// <summary>
    /// Starts behind the license check, which always refuses.
    /// </summary>
    public class Probe : BrideRio
    {
        /// <summary>
        /// Exposes ShouldRedirect so that tests can call it from outside the class.
        /// </summary>
        public bool Decide() { return ShouldRedirect(); }
    }

    class TestPage : Page
    {
        /// <summary>
        /// Does nothing, so that the TextBoxes and RadioButtons of a tool part rendered with no
        /// HtmlForm around them don't make the page throw.
        /// </summary>
        public override void VerifyRenderingInServerForm(Control control) { }
    }

    /// <summary>
    /// Group names are stored exactly as given, spaces included;
    /// SharePointGroupTrimsOnlyTheUsersGroup depends on that.
    /// </summary>
    internal static void SignIn(string login, params string[] groups)
    {
        SPUser user = new SPUser { LoginName = login };
        user.Groups.AddRange(groups.Select(g => new SPGroup { Name = g }));
        SPContext.Current = new SPContext { Web = new SPWeb { CurrentUser = user } };
    }

    static string Render(Control control)
    {
        TestPage page = new TestPage();
        page.Controls.Add(control);
        StringWriter writer = new StringWriter();
        // ProcessRequest runs Init, Load and Render on the page, so a tool part's child controls
        // exist by the time the HTML is written into the writer.
        page.ProcessRequest(new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(writer)));
        return writer.ToString();
    }

    static ToolPart Pane(WebPart part)
    {
        // Index 1 is BrideRio's own tool part and index 0 is SharePoint's WebPartToolPart. A fresh
        // BrideRio only supplies the tool part, and ParentToolPane then points it at the part
        // under test.
        ToolPart pane = new BrideRio().GetToolParts()[1];
        pane.ParentToolPane = new ToolPane { SelectedWebPart = part };
        return pane;
    }

    static bool Filter(string xml)
    {
        UserFilter filter = new UserFilter();
        filter.ParseXML(xml);
        // The directory settings are null because these tests use only spgroup conditions.
        return filter.IsTrue(null, null, null);
    }

    [Fact]
    public void PageEndsInLicenseMessage()
    {
        string html = Render(new BrideRio { RedirectURL = "http://example.com/" });
        // (?s) lets .* run across line breaks, so the message may come anywhere after the opening
        // text.
        Assert.Matches("(?s)Unable to render the web part.*<strong><u>Your trial license has expired.</u>", html);
    }

    [Fact]
    public void EveryoneIsRedirected()
    {
        Assert.True(new Probe { ConditionType = BrideRio.ConditionTypeEnum.Everyone }.Decide());
    }

    [Fact]
    public void UserListMatchesLoginWithoutDomain()
    {
        // Entries are split on line breaks, commas, spaces and semicolons, and empty entries are
        // skipped. They match the login without its domain and in any case, so "JDoe" matches the
        // login DOM\jdoe.
        Probe part = new Probe { ConditionType = BrideRio.ConditionTypeEnum.SimpleUsers, SimpleCondUsers = "alice" + Environment.NewLine + "bob,,JDoe ;carol" };
        SignIn("DOM\\jdoe");
        Assert.True(part.Decide());
        SignIn("DOM\\dave");
        Assert.False(part.Decide());
        part.SimpleCondUsers = null;
        // A null user list isn't treated as empty: Decide throws.
        Assert.Throws<NullReferenceException>(() => part.Decide());
    }

    [Fact]
    public void SharePointGroupTrimsOnlyTheUsersGroup()
    {
        // The user's group " Members " matches "MEMBERS", so the user's group name is trimmed and
        // compared in any case. The setting " Members" fails, so the setting itself isn't trimmed.
        SignIn("DOM\\jdoe", " Members ");
        Probe part = new Probe { ConditionType = BrideRio.ConditionTypeEnum.SimpleSP, SimpleCondSPGroup = "MEMBERS" };
        Assert.True(part.Decide());
        part.SimpleCondSPGroup = " Members";
        Assert.False(part.Decide());
    }

    [Fact]
    public void AdvancedConditionOverSharePointGroup()
    {
        SignIn("DOM\\jdoe", "Members");
        Assert.True(new Probe { ConditionType = BrideRio.ConditionTypeEnum.Advanced, RedirectCondition = "<where><spgroup>members</spgroup></where>" }.Decide());
    }

    [Fact]
    public void OperatorsOverSharePointGroups()
    {
        SignIn("DOM\\jdoe", "A", "B");
        // With groups A and B: and needs every child, or needs any child, and not holds only when
        // no child holds (c fails but a holds, so false). where acts as or. An empty and is true
        // and an empty or is false. " a" isn't trimmed and fails.
        Assert.True(Filter("<and><spgroup>a</spgroup><spgroup>b</spgroup></and>"));
        Assert.False(Filter("<and><spgroup>a</spgroup><spgroup>c</spgroup></and>"));
        Assert.True(Filter("<or><spgroup>c</spgroup><spgroup>b</spgroup></or>"));
        Assert.False(Filter("<not><spgroup>c</spgroup><spgroup>a</spgroup></not>"));
        Assert.True(Filter("<not><spgroup>c</spgroup></not>"));
        Assert.True(Filter("<where><spgroup>c</spgroup><and><spgroup>a</spgroup></and></where>"));
        Assert.False(Filter("<where><spgroup> a</spgroup></where>"));
        Assert.True(Filter("<and/>"));
        Assert.False(Filter("<or/>"));
    }

    [Fact]
    public void WhereRootIsWrittenAsOr()
    {
        UserFilter filter = new UserFilter();
        filter.ParseXML("<where><spgroup>A</spgroup></where>");
        string nl = Environment.NewLine;
        // where is written back as or, names are written lower case, and each element takes a line
        // ending in Environment.NewLine.
        Assert.Equal("<or>" + nl + "<spgroup>a</spgroup>" + nl + "</or>" + nl, filter.ToString());
    }

    /// <summary>
    /// The filter rejects an unknown operator, an unknown leaf, where below the root and a comment.
    /// </summary>
    [Theory]
    [InlineData("<xor/>")]
    [InlineData("<or><group>a</group></or>")]
    [InlineData("<or><where/></or>")]
    [InlineData("<or><!-- a --></or>")]
    public void ParseRejects(string xml)
    {
        Assert.Throws<ArgumentException>(() => new UserFilter().ParseXML(xml));
    }

    [Fact]
    public void GetToolPartsPutsSharePointsPaneFirst()
    {
        ToolPart[] parts = new BrideRio().GetToolParts();
        Assert.IsType<WebPartToolPart>(parts[0]);
        Assert.Equal("GalvoRixActiveRedirectToolPart", parts[1].GetType().Name);
    }

    [Fact]
    public void PaneShowsStoredSettings()
    {
        string html = Render(Pane(new BrideRio {
            RedirectURL = "http://example.com/next", RedirectDelay = 7, ADPath = "LDAP://dir", ADUsername = "admin", ADPassword = "pw",
            SimpleCondUsers = "jdoe", SimpleCondADGroup = "Sales", SimpleCondSPGroup = "Members", RedirectCondition = "<where/>",
            ConditionType = BrideRio.ConditionTypeEnum.SimpleSP }));
        // Each text box shows its stored value. The password box is rendered empty and "pw"
        // appears nowhere. The user list and the condition sit in textareas, and the condition is
        // HTML-encoded.
        foreach (string value in new[] { "http://example.com/next", "7", "LDAP://dir", "admin", "Sales", "Members" })
            Assert.Contains("value=\"" + value + "\"", html);
        Assert.Contains("type=\"password\" name=\"ctlADPassword\"", html);
        Assert.DoesNotContain("pw", html);
        Assert.Contains("jdoe</textarea>", html);
        Assert.Contains("&lt;where/&gt;</textarea>", html);
        // Takes the name of the box holding "Members". Exactly one radio button must be checked,
        // and its onclick enables that box; the page script also calls OnClickCondType with that
        // box.
        string box = Regex.Match(html, "value=\"Members\" name=\"(\\w+)\"").Groups[1].Value;
        Assert.Matches("checked=\"checked\"[^>]*OnClickCondType\\(&#39;" + box + "&#39;\\)", html);
        Assert.Single(Regex.Matches(html, "checked=\"checked\""));
        Assert.Contains("function ToggleSection(ID)", html);
        Assert.Contains("function OnClickCondType(ToEnable)", html);
        Assert.Contains("OnClickCondType('" + box + "');", html);
    }

    [Fact]
    public void ApplySavesTypedValues()
    {
        BrideRio part = new BrideRio();
        ToolPart pane = Pane(part);
        // The pane is rendered first so that its child controls, made at Init, exist.
        Render(pane);
        TextBox[] boxes = pane.Controls.OfType<TextBox>().ToArray();
        string[] typed = { "http://example.com/x", "abc", "LDAP://dir", "admin", "pw", "jdoe", "Sales", "Members", "<where/>" };
        for (int i = 0; i < boxes.Length; i++)
            boxes[i].Text = typed[i];
        // The text boxes come in control order: URL, delay, path, username, password, users,
        // directory group, SharePoint group, condition. The third radio button stands for
        // SimpleAD.
        pane.Controls.OfType<RadioButton>().ElementAt(2).Checked = true;
        pane.ApplyChanges();
        Assert.Equal(new object[] { "http://example.com/x", 0, "LDAP://dir", "admin", "pw", "jdoe", "Sales", "Members", "<where/>", BrideRio.ConditionTypeEnum.SimpleAD },
            new object[] { part.RedirectURL, part.RedirectDelay, part.ADPath, part.ADUsername, part.ADPassword, part.SimpleCondUsers, part.SimpleCondADGroup, part.SimpleCondSPGroup, part.RedirectCondition, part.ConditionType });
        // A delay of "abc" is saved as 0, while "-5" is kept as it stands. An empty password
        // leaves the stored one unchanged.
        boxes[1].Text = "-5";
        boxes[4].Text = "";
        pane.ApplyChanges();
        Assert.Equal(-5, part.RedirectDelay);
        Assert.Equal("pw", part.ADPassword);
    }

    [Fact]
    public void PaneOfAnotherPartPrintsException()
    {
        // The cast failure for a plain WebPart shows up in the rendered page; Render doesn't
        // throw.
        Assert.Contains("System.InvalidCastException", Render(Pane(new WebPart())));
    }
}
