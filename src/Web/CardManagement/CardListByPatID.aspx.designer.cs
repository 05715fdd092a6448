namespace Web.CardManagement
{
    public partial class CardListByPatID
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.ScriptManager ScriptManager1;
        protected global::System.Web.UI.WebControls.TextBox txt_patID;
        protected global::System.Web.UI.WebControls.TextBox txt_outpNo;
        protected global::System.Web.UI.WebControls.TextBox txt_inpNo;
        protected global::System.Web.UI.WebControls.TextBox txt_name;
        protected global::System.Web.UI.WebControls.TextBox txt_sex;
        protected global::System.Web.UI.WebControls.TextBox txt_age;
        protected global::System.Web.UI.UpdatePanel UpdatePanel1;
        protected global::YYControls.SmartGridView sgv1;
        protected global::System.Web.UI.WebControls.ObjectDataSource objSrcGridView;
    }
}
