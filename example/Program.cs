// Plays SharePoint's part for one BrideRio on one page, served to a browser on 127.0.0.1:
// it sets the display mode and the current user, shows the tool pane in edit mode, calls
// ApplyChanges on Apply and keeps the part's [WebPartStorage] properties between requests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

namespace GalvoRix.Example
{
    /// <summary>
    /// Starts ASP.NET once, then answers requests one at a time for as long as the process runs. It
    /// reads each body in full and passes it across the domain boundary as a byte array.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Example.exe [login] [SharePoint groups, comma separated] [port]
        /// </summary>
        public static void Main(string[] args)
        {
            // The arguments are positional, so groups can't be given without a login, and a port
            // can't be given without both. An empty groups string signs the user in with no
            // SharePoint groups.
            string login = args.Length > 0 ? args[0] : "EXAMPLE\\jdoe";
            string groups = args.Length > 1 ? args[1] : "";
            string port = args.Length > 2 ? args[2] : "8080";

            // ASP.NET runs the page in a domain of its own, with this program's assemblies in bin/.
            string dir = Path.GetDirectoryName(Path.GetDirectoryName(typeof(Program).Assembly.Location));
            // The Runner returned here is a remoting proxy into the new domain. Every later call
            // crosses domains, so only serializable values such as strings and byte arrays go
            // through.
            Runner runner = (Runner)ApplicationHost.CreateApplicationHost(typeof(Runner), "/", dir);
            // Must run before the first request. It sets the static SPContext.Current inside the
            // ASP.NET domain, where the page reads it, and that user stays for every later
            // request.
            runner.SignIn(login, groups);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Serving http://127.0.0.1:" + port + "/ (edit mode: ?mode=edit) as " + login);
            // The loop never exits. GetContext blocks until a request arrives, so the next request
            // waits until this one's response has been closed.
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                MemoryStream body = new MemoryStream();
                // The body is buffered in full because PostRequest hands it to ASP.NET as an
                // entity body that is already loaded.
                context.Request.InputStream.CopyTo(body);
                int status;
                // Url.Query keeps its leading '?', which is trimmed because the worker request
                // expects the bare query: "?mode=edit" becomes "mode=edit".
                byte[] page = Encoding.UTF8.GetBytes(runner.Process(context.Request.HttpMethod, context.Request.Url.Query.TrimStart('?'), body.ToArray(), context.Request.ContentType, out status));
                context.Response.StatusCode = status;
                // Always HTML, even when status is 500 and the page holds exception text.
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
            }
        }
    }

    /// <summary>
    /// Lives in ASP.NET's domain and runs each request there.
    /// </summary>
    public class Runner : MarshalByRefObject
    {
        /// <summary>
        /// A null lease means the proxy never expires. Without it, the remoting lease would run out
        /// after an idle spell and later calls would fail.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void SignIn(string login, string groups)
        {
            SPUser user = new SPUser { LoginName = login };
            // Empty entries are dropped and names aren't trimmed: "a,,b" gives groups a and b, and
            // " a" keeps its space.
            user.Groups.AddRange(groups.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(g => new SPGroup { Name = g }));
            SPContext.Current = new SPContext { Web = new SPWeb { CurrentUser = user } };
        }

        public string Process(string verb, string query, byte[] body, string contentType, out int status)
        {
            StringWriter output = new StringWriter();
            try
            {
                // HttpContext.Current is set so that code reading the static context during this
                // request sees this request.
                HttpContext context = HttpContext.Current = new HttpContext(new PostRequest(verb, query, body, contentType, output));
                // A new HostPage is made for each request. Settings survive only in HostPage's
                // static Values.
                new HostPage().ProcessRequest(context);
                // Flush pushes the buffered response into the StringWriter held by the worker
                // request, which output.ToString then reads.
                context.Response.Flush();
                status = context.Response.StatusCode;
                return output.ToString();
            }
            catch (Exception x)
            {
                // Any failure, whether in the page or in building the context, returns the
                // exception text as the page body with status 500.
                status = 500;
                return x.ToString();
            }
        }
    }

    /// <summary>
    /// On its own, SimpleWorkerRequest reports GET with no body. These overrides supply the real
    /// verb and the posted form, so a click on Apply reaches the page as a postback.
    /// </summary>
    class PostRequest : SimpleWorkerRequest
    {
        readonly string verb, contentType;
        readonly byte[] body;

        /// <summary>
        /// The empty page path maps the request to the application root. Output goes to the
        /// caller's writer.
        /// </summary>
        public PostRequest(string verb, string query, byte[] body, string contentType, TextWriter output) : base("", query, output)
        {
            this.verb = verb;
            this.body = body;
            this.contentType = contentType;
        }

        public override string GetHttpVerbName() { return verb; }
        public override byte[] GetPreloadedEntityBody() { return body; }
        public override int GetPreloadedEntityBodyLength() { return body.Length; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        /// <summary>
        /// ASP.NET needs Content-Type and Content-Length to read the body as form fields. Other
        /// headers fall back to the base class.
        /// </summary>
        public override string GetKnownRequestHeader(int index)
        {
            if (index == HeaderContentType)
                return contentType;
            if (index == HeaderContentLength)
                return body.Length.ToString();
            return base.GetKnownRequestHeader(index);
        }
    }

    /// <summary>
    /// The page: one BrideRio in a form and, with ?mode=edit, its tool pane beside it.
    /// </summary>
    class HostPage : Page
    {
        /// <summary>
        /// Lists the BrideRio properties marked WebPartStorage, including inherited ones. Values
        /// holds their saved values for as long as the domain lives, shared by every request, and
        /// starts out empty, so the first page shows the part's defaults.
        /// </summary>
        static readonly PropertyInfo[] Stored = typeof(BrideRio).GetProperties().Where(p => p.IsDefined(typeof(WebPartStorageAttribute), true)).ToArray();
        static readonly Dictionary<PropertyInfo, object> Values = new Dictionary<PropertyInfo, object>();

        /// <summary>
        /// The tree is built at PreInit so that the part and its tool parts exist before Init,
        /// before posted values load and before the Apply click is raised.
        /// </summary>
        protected override void OnPreInit(EventArgs e)
        {
            base.OnPreInit(e);
            // Any value other than exactly "edit" shows the page in browse mode.
            bool edit = Request.QueryString["mode"] == "edit";
            BrideRio part = new BrideRio();
            // Copies the saved values onto the new part. On the first request nothing is copied.
            foreach (KeyValuePair<PropertyInfo, object> stored in Values)
                stored.Key.SetValue(part, stored.Value);
            part.WebPartManager = new SPWebPartManager { DisplayMode = new SPWebPartDisplayMode { Name = edit ? "Edit" : "Browse" } };

            HtmlForm form = new HtmlForm();
            Controls.Add(new LiteralControl("<html><head><title>Active Redirect</title></head><body>"));
            Controls.Add(form);
            Controls.Add(new LiteralControl("</body></html>"));
            form.Controls.Add(new LiteralControl("<table><tr><td style='vertical-align: top;'>"));
            form.Controls.Add(part);
            form.Controls.Add(new LiteralControl("</td><td style='vertical-align: top;'>"));
            if (edit)
            {
                ToolPart[] toolParts = part.GetToolParts();
                foreach (ToolPart toolPart in toolParts)
                {
                    // Each tool part reaches the part it edits through
                    // ParentToolPane.SelectedWebPart.
                    toolPart.ParentToolPane = new ToolPane { SelectedWebPart = part };
                    form.Controls.Add(new LiteralControl("<h3>" + HttpUtility.HtmlEncode(toolPart.Title) + "</h3>"));
                    form.Controls.Add(toolPart);
                }
                Button apply = new Button { Text = "Apply" };
                // Runs during postback event handling, after the posted values have loaded.
                // ApplyChanges must come before the copy, so the new settings reach both this
                // request's rendering and the next request's part.
                apply.Click += delegate
                {
                    foreach (ToolPart toolPart in toolParts)
                        toolPart.ApplyChanges();
                    foreach (PropertyInfo property in Stored)
                        Values[property] = property.GetValue(part);
                };
                form.Controls.Add(apply);
            }
            form.Controls.Add(new LiteralControl("</td></tr></table>"));
        }
    }
}
