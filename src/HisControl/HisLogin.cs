using System;
using System.Configuration;
using System.Web;

namespace HisControl
{
    /// <summary>
    /// The session checks every page makes: the hospital, worker and account are set at sign-in.
    /// </summary>
    public class HisLogin
    {
        /// <summary>
        /// Sends a visitor without a session to the sign-in page (the url given, else the LoginUrl
        /// setting), which brings them back.
        /// </summary>
        public static void ChkSession(string url)
        {
            HttpContext context = HttpContext.Current;
            if (context.Session != null && context.Session["HospitalID"] != null)
            {
                return;
            }
            string login = string.IsNullOrEmpty(url) ? ConfigurationManager.AppSettings["LoginUrl"] : url;
            context.Response.Redirect(VirtualPathUtility.ToAbsolute(login) + "?ReturnUrl=" + HttpUtility.UrlEncode(context.Request.RawUrl), true);
        }

        /// <summary>Keeps the browser from showing a cached page after a post back.</summary>
        public static void SetHeaderNoCache()
        {
            HttpResponse response = HttpContext.Current.Response;
            response.Cache.SetCacheability(HttpCacheability.NoCache);
            response.Cache.SetNoStore();
            response.Cache.SetExpires(DateTime.Now.AddDays(-1));
        }
    }
}
