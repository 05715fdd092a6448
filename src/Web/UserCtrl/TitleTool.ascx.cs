using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Web.UserCtrl
{
    /// <summary>
    /// The page title line: each Add puts one more title on it, a link when it has a url.
    /// </summary>
    public partial class TitleTool : UserControl
    {
        protected Literal litTitle;

        public void Add(string title, string url)
        {
            string item = string.IsNullOrEmpty(url)
                ? HttpUtility.HtmlEncode(title)
                : "<a href=\"" + HttpUtility.HtmlAttributeEncode(ResolveUrl(url)) + "\">" + HttpUtility.HtmlEncode(title) + "</a>";
            litTitle.Text += (litTitle.Text.Length > 0 ? " &gt; " : "") + item;
        }
    }
}
