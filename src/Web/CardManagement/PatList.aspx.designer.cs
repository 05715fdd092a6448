namespace Web.CardManagement
{
    public partial class PatList
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.ScriptManager ScriptManager1;
        protected global::System.Web.UI.UpdatePanel UpdatePanel2;
        protected global::YYControls.SmartGridView sgv1;
        protected global::System.Web.UI.WebControls.ObjectDataSource objSrcGridView;
    }
}
