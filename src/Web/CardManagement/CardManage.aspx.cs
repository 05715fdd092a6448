/*
 * Sets up the card management page. It registers Add_PatInfoCard with AjaxPro and puts the
 * session's hospital ID in a hidden field for client script. On first load it fills the card-type
 * list.
 */
using System;
using System.Data;
using System.Collections;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using HisControl;

namespace Web.CardManagement
{
    public partial class CardManage : System.Web.UI.Page
    {
        private string strHospitalID = "";
        protected void Page_Load(object sender, EventArgs e)
        {           
            // The registered type is Add_PatInfoCard, not this page, so client script calls that
            // class's AjaxMethod members.
            AjaxPro.Utility.RegisterTypeForAjax(typeof(Web.CardManagement.Add_PatInfoCard));
            HisLogin.ChkSession("");
            HisLogin.SetHeaderNoCache();
            if (Session["HospitalID"] != null)
            {                
                strHospitalID = Session["HospitalID"].ToString();
                hid_HospitalID.Value = strHospitalID;
            }

            if (!IsPostBack)
            {
                Bind_CardType();
            }
        }

        /// <summary>
        /// 绑定卡类型
        /// </summary>
        protected void Bind_CardType()
        {
            ArrayList al = new ArrayList();
            // Only this hospital's card types with UseFlag '1' are listed; without a session
            // HospitalID, the filter compares against an empty string.
            al.Add("HospitalID='" + strHospitalID + "'");
            al.Add("UseFlag='1'");
            DataSet ds = BLL.CardManagement.CardManagement.GetCardType(al);
            ddl_cardType.DataSource = ds;
            ddl_cardType.DataValueField = "CardType";
            ddl_cardType.DataTextField = "CardName";
            ddl_cardType.DataBind();
        }
    }
}
