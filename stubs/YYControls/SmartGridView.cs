// Stand-in for YYControls.SmartGridView: the pages use it as a plain GridView, with its sorting,
// paging and row events.
using System.Web.UI.WebControls;

namespace YYControls
{
    public class SmartGridView : GridView
    {
    }
}
