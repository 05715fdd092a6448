// Stand-in for the hospital system's sign-in, which is not part of this project: a form that takes
// the hospital, worker and account and puts them in the session, as the sign-in does, then goes
// back to the page that sent the visitor here. Web.config maps it to SignIn.ashx.
using System.Web;
using System.Web.SessionState;

namespace SignIn.StandIn
{
    public class SignInHandler : IHttpHandler, IRequiresSessionState
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            string back = context.Request["ReturnUrl"];
            if (string.IsNullOrEmpty(back) || !back.StartsWith("/") || back.StartsWith("//"))
            {
                back = VirtualPathUtility.ToAbsolute("~/");
            }
            if (context.Request.HttpMethod == "POST" && !string.IsNullOrEmpty(context.Request.Form["HospitalID"]))
            {
                context.Session["HospitalID"] = context.Request.Form["HospitalID"];
                context.Session["WorkerID"] = context.Request.Form["WorkerID"];
                context.Session["AccountID"] = context.Request.Form["AccountID"];
                context.Response.Redirect(back, false);
                return;
            }
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.Write("<html><head><title>Sign in</title></head><body><form method='post'>" +
                "<input type='hidden' name='ReturnUrl' value='" + HttpUtility.HtmlAttributeEncode(back) + "'/>" +
                "<p>Hospital <input name='HospitalID' value='H001'/></p>" +
                "<p>Worker <input name='WorkerID' value='W001'/></p>" +
                "<p>Account <input name='AccountID' value='A001'/></p>" +
                "<p><input type='submit' value='Sign in'/></p></form></body></html>");
        }
    }
}
