namespace Web.CardManagement
{
    public partial class CardList
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.ScriptManager ScriptManager1;
        protected global::System.Web.UI.WebControls.Button btn_search;
        protected global::System.Web.UI.UpdatePanel UpdatePanel1;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden h_value;
        protected global::System.Web.UI.WebControls.TextBox txt_newCardNo;
        protected global::System.Web.UI.WebControls.TextBox txt_fee;
        protected global::System.Web.UI.WebControls.TextBox txt_description;
        protected global::System.Web.UI.WebControls.TextBox txt_date;
        protected global::YYControls.SmartGridView sgv1;
        protected global::System.Web.UI.WebControls.ObjectDataSource objSrcGridView;
    }
}
