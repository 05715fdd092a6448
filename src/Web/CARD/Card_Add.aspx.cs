/*
 * Fills the card-type dropdown for the session's hospital on first load, and exposes a patient
 * lookup that browser script calls through AjaxPro. Both of them read HospitalID from the session.
 */
using System;
using System.Data;
using AjaxPro;

namespace Web.CARD
{
    public partial class Card_Add : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            HisControl.HisLogin.ChkSession("");
            HisControl.HisLogin.SetHeaderNoCache();
            // Lets client script call this class's AjaxMethod members, such as Get_PatientInfo.
            AjaxPro.Utility.RegisterTypeForAjax(typeof(Card_Add));
            this.TitleTool1.Add("病人发卡", "");
            // Binding only on the first request keeps the chosen card type across postbacks.
            if (!this.IsPostBack)
            {
                this.BindData();
            }
        }

        public void BindData()
        {
            string HospitalID = this.Session["HospitalID"].ToString();
            this.Hidden_HospitalID.Value = HospitalID;            
            this.DDL_CardType.DataSource = BLL.Card.Card.Get_Card_Usage_Type( HospitalID, "1" );          
            this.DDL_CardType.ToolTip = "Price";
            this.DDL_CardType.DataTextField = "CardName";
            this.DDL_CardType.DataValueField = "CardValue";
            this.DDL_CardType.DataBind();
        }

        [AjaxMethod(HttpSessionStateRequirement.Read)]
        public DataTable Get_PatientInfo(string hospitalID, string patientID)
        {
            object sessionHospitalID = null;
            System.Web.HttpContext context = System.Web.HttpContext.Current;
            if (context != null && context.Session != null)
            {
                sessionHospitalID = context.Session["HospitalID"];
            }
            // The hospital comes from the session, not from the hospitalID argument; with no
            // context or session, an empty string is passed on.
            string currentHospitalID = sessionHospitalID != null ? sessionHospitalID.ToString() : "";
            return BLL.Card.Card.Get_PatientInfo(currentHospitalID,patientID);
        }
    }
}
