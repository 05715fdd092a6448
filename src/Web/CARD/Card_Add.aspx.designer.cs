namespace Web.CARD
{
    public partial class Card_Add
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;
        protected global::System.Web.UI.HtmlControls.HtmlForm Form1;
        protected global::System.Web.UI.ScriptManager ScriptManager1;
        protected global::System.Web.UI.WebControls.HiddenField Hidden_HospitalID;
        protected global::Web.UserCtrl.TitleTool TitleTool1;
        protected global::System.Web.UI.WebControls.TextBox Txt_PatientID;
        protected global::System.Web.UI.WebControls.TextBox Txt_Name;
        protected global::System.Web.UI.WebControls.DropDownList DDL_Sex;
        protected global::System.Web.UI.HtmlControls.HtmlInputText Txt_age;
        protected global::System.Web.UI.HtmlControls.HtmlInputText Txt_ageNo;
        protected global::System.Web.UI.HtmlControls.HtmlInputText Txt_CardNo;
        protected global::System.Web.UI.WebControls.DropDownList DDL_CardType;
        protected global::System.Web.UI.HtmlControls.HtmlInputText Txt_cardFee;
        protected global::System.Web.UI.WebControls.TextBox Txt_OperDate;
        protected global::System.Web.UI.WebControls.TextBox Txt_EnName;
        protected global::System.Web.UI.WebControls.TextBox Txt_InPNo;
        protected global::System.Web.UI.WebControls.TextBox Txt_OutPNo;
        protected global::System.Web.UI.WebControls.DropDownList DDL_Country;
        protected global::System.Web.UI.WebControls.TextBox Txt_Birthday;
        protected global::System.Web.UI.WebControls.DropDownList DDL_Native;
        protected global::System.Web.UI.WebControls.DropDownList DDL_Nation;
        protected global::System.Web.UI.WebControls.DropDownList DDL_BloodType;
        protected global::System.Web.UI.WebControls.DropDownList DDL_Marriage;
        protected global::System.Web.UI.WebControls.DropDownList DDL_Occupation;
        protected global::System.Web.UI.WebControls.DropDownList DDL_CertificateClass;
        protected global::System.Web.UI.WebControls.TextBox Txt_CertificateNo;
        protected global::System.Web.UI.WebControls.TextBox Txt_PhoneticCode;
        protected global::System.Web.UI.WebControls.TextBox Txt_WangCode;
        protected global::System.Web.UI.WebControls.TextBox Txt_Imp_person;
        protected global::System.Web.UI.WebControls.DropDownList DDL_FeeType;
        protected global::System.Web.UI.WebControls.TextBox Txt_Organization;
        protected global::System.Web.UI.WebControls.TextBox Txt_Address;
        protected global::System.Web.UI.WebControls.TextBox Txt_ZipCode;
        protected global::System.Web.UI.WebControls.TextBox Txt_BusinessPhone;
        protected global::System.Web.UI.WebControls.TextBox Txt_Fax;
        protected global::System.Web.UI.WebControls.TextBox Txt_Email;
        protected global::System.Web.UI.WebControls.TextBox Txt_MobilePhone;
        protected global::System.Web.UI.WebControls.TextBox Txt_HomePhone;
        protected global::System.Web.UI.WebControls.TextBox Txt_LinkMan;
        protected global::System.Web.UI.WebControls.DropDownList DDL_LmRelationShip;
        protected global::System.Web.UI.WebControls.TextBox Txt_LmPhone;
        protected global::System.Web.UI.WebControls.TextBox Txt_LmAddress;
        protected global::System.Web.UI.WebControls.TextBox Txt_LmZipCode;
        protected global::System.Web.UI.WebControls.TextBox Txt_LmFax;
        protected global::System.Web.UI.WebControls.CheckBox Cbx_ActiveServiceFlag;
        protected global::System.Web.UI.WebControls.TextBox Txt_DateTime;
        protected global::System.Web.UI.WebControls.TextBox Txt_Password;
        protected global::System.Web.UI.WebControls.TextBox Txt_GeneticDisease;
        protected global::System.Web.UI.WebControls.TextBox Txt_Allergic;
    }
}
