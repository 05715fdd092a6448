namespace Web.CardManagement
{
    public partial class CardManage
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.UserControl TitleTool1;
        protected global::System.Web.UI.HtmlControls.HtmlInputText txt_cardNo;
        protected global::System.Web.UI.WebControls.TextBox txt_patID;
        protected global::System.Web.UI.WebControls.TextBox txt_outNo;
        protected global::System.Web.UI.WebControls.TextBox txt_inNo;
        protected global::System.Web.UI.WebControls.TextBox txt_name;
        protected global::System.Web.UI.WebControls.DropDownList Drp_sex;
        protected global::System.Web.UI.WebControls.TextBox txt_age;
        protected global::System.Web.UI.WebControls.DropDownList ddl_cardType;
        protected global::System.Web.UI.WebControls.TextBox txt_startTime;
        protected global::System.Web.UI.WebControls.TextBox txt_endTime;
        protected global::System.Web.UI.WebControls.CheckBox CheckBox1;
        protected global::System.Web.UI.WebControls.CheckBox CheckBox2;
        protected global::System.Web.UI.WebControls.CheckBox CheckBox3;
        protected global::System.Web.UI.WebControls.CheckBox CheckBox4;
        protected global::System.Web.UI.WebControls.HiddenField hid_HospitalID;
    }
}
