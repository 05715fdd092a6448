/*
 * Code-behind for a page that issues a patient card. On first load it fills the lookup dropdowns,
 * proposes a patient ID and loads a scanning switch for the browser script. On save it resolves
 * the patient ID and turns the form fields into hashtables. From these it builds INSERT or UPDATE
 * text for the card, card-operation, patient master and patient extension tables, then runs the
 * chosen statements as one batch. Hidden fields carry decisions made in the browser, such as
 * whether the card row already exists, into that save. AjaxPro methods let the script look up
 * patients, cards, insurance numbers, fees and rights, always filtering by the session hospital.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using DAL;
using log4net;
using System.Reflection;
using HisControl;
using BLL.ADMIT;
using BLL.Admin;
using BLL;

namespace Web.CardManagement
{
    public partial class Add_PatInfoCard : System.Web.UI.Page
    {
        /// <summary>
        /// One logger shared by every instance of the page; the save handler writes its failures
        /// here.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set from Session on every Page_Load, so the hashtable builders and the save handler,
        /// which run after Page_Load in the same request, see the current hospital and operator.
        /// </summary>
        private string sesHID = "";
        private string sesOperator = "";
        private string strRedOnlyPatientID = "";
        private string strPatientID = "";
        private ArrayList Add_AL = new ArrayList();
        private ArrayList Up_AL = new ArrayList();

        /// <summary>
        /// Runs on every request, postbacks included, so the session values and the date fields
        /// below are refreshed before any click handler runs.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            //session有效性检查
            HisControl.HisLogin.ChkSession("");
            //防止回发之后页面 刷回之前的页面
            HisControl.HisLogin.SetHeaderNoCache();
            //注册AJAX方法
            AjaxPro.Utility.RegisterTypeForAjax(typeof(Add_PatInfoCard));
            TitleTool1.Add("病人发卡", "");
            sesHID = Session["HospitalID"].ToString();
            hid_HospitalID.Value = sesHID;
            sesOperator = Session["WorkerID"].ToString();
            // Both date boxes are overwritten with the server time on every request, postbacks
            // too. Because Page_Load runs after posted data is loaded and before LbtnSave_Click,
            // the card dates saved come from this moment, not from any edit in those boxes.
            DateTime dt = DateTime.Now;
            Hidden_Year.Value = dt.Year.ToString();
            txt_DateTime.Text = dt.ToString("yyyy-MM-dd HH:mm:ss");
            txt_OperDate.Text = dt.ToString("yyyy-MM-dd HH:mm:ss");

            // Passes the optional Entr query value to the browser script through a hidden field;
            // when the parameter is absent the field keeps its previous value.
            if(Request.QueryString["Entr"] != null)
            {
                h_EntrFlag.Value = Request.QueryString["Entr"].ToString().Trim();
            }

      
            // The lookup lists are bound only on first load, so a postback does not rebuild them
            // or reset the user's selections.
            if (!IsPostBack)
            {
                Bind_CardType();
                Bind_Nation();
                Bind_Country();
                Bind_Occupation();
                Bind_CertificateClass();
                Bind_InsuranceType();
                ArrayList AL = new ArrayList();
                // Fee types are limited to the session hospital; the clause is raw SQL text handed
                // to the BLL.
                AL.Add("HospitalID='" + sesHID + "'");
              
                Bind_FeeType(AL);
                Bind_RelationShip();
                hid_HospitalID.Value = sesHID;
                hid_IsExistCardInfo.Value = "";
                // Only proposes an ID when the box is empty, so a value already present on first
                // load is kept.
                if (txt_patID.Text == "")
                {
                    txt_patID.Text = MaxPatientID(sesHID);
                }
                BindSysParamValue();
            }
        }

        protected void LbtnPlush_Click(object sender, EventArgs e)
        {
           
        }

        //SQL字符串转义
        private static string SqlEscape(string value)
        {
            // Doubles each single quote so a value can sit inside a quoted SQL literal, e.g.
            // O'Neil becomes O''Neil; null is returned unchanged.
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// 启用证件扫描功能
        /// </summary>
        public void BindSysParamValue()
        {
            // Reads the hospital's "enable certificate scanning" parameter and hands it to the
            // browser script through Hidden_ParamValue.
            string hospitalId = Session["HospitalID"].ToString();
            string param = BLL.ADMIT.Pat_Info.Get_SysParamValue(hospitalId, "启用证件扫描功能");
            Hidden_ParamValue.Value = param;
        }

        /// <summary>
        /// Returns what MaxNum_PatMasterInfo computes over rows whose PatientID is numeric; the
        /// HospitalID argument is not added to that filter.
        /// </summary>
        [AjaxPro.AjaxMethod]
        public string MaxPatientID(string HospitalID)
        {
            ArrayList AL = new ArrayList();
            AL.Add("ISNUMERIC(patientid)=1");
            return BLL.Card.Card.MaxNum_PatMasterInfo(AL);
        }

        /// <summary>
        /// Save flow: choose the patient ID, build every candidate statement, pick a combination
        /// from hid_IsExistCardInfo and two existence checks, then run the concatenated text once.
        /// </summary>
        protected void LbtnSave_Click(object sender, EventArgs e)
        {
            string HospitalID = hid_HospitalID.Value.Trim();
            string PatientID = "";
            // Hidden_PatientIDType "1" keeps the ID typed in txt_patID; any other value asks
            // MaxPatientID again at save time, so the saved ID can differ from the one shown on
            // first load.
            if(Hidden_PatientIDType.Value =="1")
            {
                PatientID = txt_patID.Text.Trim();
            }
            else
            {
                PatientID = MaxPatientID(HospitalID);
            }
            // Must be set before the statements below are built, because return_CardUpdateInfo_HT
            // reads the patient ID from hid_PatID.
            hid_PatID.Value = PatientID;
            string Where_HID = "HospitalID='" + sesHID + "'";
            string Where_PatID = "PatientID='" + PatientID + "'";

            ArrayList AL_Where = new ArrayList();
            // Shared WHERE clause for updating the patient master and extension rows of this
            // patient in this hospital.
            AL_Where.Add("PatientID='" + SqlEscape(PatientID) + "'");
            AL_Where.Add("HospitalID='" + SqlEscape(hid_HospitalID.Value) + "'");

            ArrayList AL_Where_Card = new ArrayList();
            // WHERE clause for updating an existing card row, matched on card number and hospital.
            AL_Where_Card.Add("CardNo='" + SqlEscape(txt_cardNo.Value.Trim()) + "'");
            AL_Where_Card.Add("HospitalID='" + SqlEscape(hid_HospitalID.Value) + "'");

            // All seven statements are built up front, including those left unused. Building them
            // parses Birthday and VIPGrade, so a bad date or non-integer value throws
            // FormatException here, before the try block. Each ends with ";" so they can be joined
            // into one batch.
            string strSql_upPatInfo = BLL.BLL.getUpdateSQL("pat_Master_Info", return_PatInfo_HT_Up(), AL_Where) + ";";
            string strSql_inPatInfo = BLL.BLL.getInsertSQL("pat_Master_Info", return_PatInfo_HT(PatientID)) + ";";
            string strSql_upExtensinInfo = BLL.BLL.getUpdateSQL("Pat_Extension_Info", return_Extenssion_patInfo_HT_Up(), AL_Where) + ";";
            string strSql_inExtensinInfo = BLL.BLL.getInsertSQL("Pat_Extension_Info", return_Extenssion_PatInfo_HT(PatientID)) + ";";
            string strSql_Card = BLL.BLL.getInsertSQL("Card_Master_Info", return_CardInfo_HT(PatientID)) + ";";
            string strSql_upCardInfo = BLL.BLL.getUpdateSQL("Card_Master_Info", return_CardUpdateInfo_HT(), AL_Where_Card) + ";";
            string strSql_OperCard = BLL.BLL.getInsertSQL("Card_Operate_Info", return_CardOper_HT(PatientID)) + ";";
            string StrCardNo = txt_cardNo.Value.Trim();
            ArrayList AL_Card = new ArrayList();
            AL_Card.Add("CardNo='" + StrCardNo + "'");
            AL_Card.Add("HospitalID='" + HospitalID + "'");

            string strSql = "";

            // "1" means the script found this card number already on file. That card row is then
            // updated and reassigned to this patient; otherwise a new card row is inserted. An
            // operation record is inserted in both cases.
            if (hid_IsExistCardInfo.Value == "1")
            {
                strSql += " " + strSql_upCardInfo;
                strSql += " " + strSql_OperCard;

                // Patient rows follow the same rule in both branches. Example: a new card for a
                // patient with a master row but no extension row gives card insert, operation
                // insert, master update and extension insert.
                if (BLL.Card.Card.Check_PatientID_In_Pat_Master_Info(PatientID, HospitalID))//判断病人是否存在
                {
                    if (BLL.Card.Card.Check_PatientID_In_Pat_Extenssion_Info(PatientID, HospitalID))//判断病人扩展信息是否存在
                    {
                        strSql += " " + strSql_upPatInfo;
                        strSql += " " + strSql_upExtensinInfo;
                    }
                    else
                    {
                        strSql += " " + strSql_upPatInfo;
                        strSql += " " + strSql_inExtensinInfo;
                    }
                }
                else
                {
                    strSql += " " + strSql_inPatInfo;
                    strSql += " " + strSql_inExtensinInfo;
                }
            }
            else
            {
                strSql += " " + strSql_Card;
                strSql += " " + strSql_OperCard;

                if (BLL.Card.Card.Check_PatientID_In_Pat_Master_Info(PatientID, HospitalID))//判断病人是否存在
                {
                    if (BLL.Card.Card.Check_PatientID_In_Pat_Extenssion_Info(PatientID, HospitalID))//判断病人扩展信息是否存在
                    {
                        strSql += " " + strSql_upPatInfo;
                        strSql += " " + strSql_upExtensinInfo;
                    }
                    else
                    {
                        strSql += " " + strSql_upPatInfo;
                        strSql += " " + strSql_inExtensinInfo;
                    }
                }
                else
                {
                    strSql += " " + strSql_inPatInfo;
                    strSql += " " + strSql_inExtensinInfo;
                }
            }

            // Every branch above appends statements, so the text is non-empty whenever this point
            // is reached.
            if (strSql.Trim() != "")
            {
                try
                {

                    // Success means the batch reports more than zero affected rows. The page then
                    // runs the client resetText(); otherwise an alert script is written into
                    // Label1.
                    if (BLL.BLL.ExecuteNonQuery(strSql) > 0)
                    {
                        this.Page.RegisterStartupScript("JS", "<script> resetText();</script>");                       
                    }
                    else
                    {
                        Label1.Text = "<script>javascript:alert('操作失败！');</script>";
                        log.Debug("操作失败");
                    }
                }
                catch (Exception ex)
                {
                    Label1.Text = "<script>javascript:alert('操作失败！');</script>";
                    log.Error("操作失败", ex);
                }
            }
        }
	

        //判断病人patientID是否存在 ajax方法
        [AjaxPro.AjaxMethod]
        public bool Check_PatientID_In_Pat_Master_Info(string strPatientID)
        {
            bool flag = false;
            string sHID = Session["HospitalID"].ToString();

            string strSql = "select PatientID from Pat_Master_Info where PatientID='" + SqlEscape(strPatientID) + "' and HospitalID='" + sHID + "'";
            SqlDataReader sdr = null;
            try
            {
                sdr = DAL.CBase.ExecuteReader(strSql);
                if (sdr.Read())
                {
                    flag = true;
                }
                else
                {
                    flag = false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (sdr != null)
                {
                    sdr.Close();
                    sdr.Dispose();
                }
            }

            return flag;
        }

        //判断cardNo是否存在 ajax方法
        [AjaxPro.AjaxMethod]
        public bool Check_CardNo_In_Card_Master_Info(string strPatientID, string CardNo)
        {
            string sHID = Session["HospitalID"].ToString();

            string strSql = "select PatientID ,CardNo from Card_Master_Info where PatientID='" + SqlEscape(strPatientID) + "' and CardNo='" + SqlEscape(CardNo) + "' and                      HospitalID='" + sHID + "'";
            SqlDataReader sdr = null;
            bool flag = false;
            try
            {
                sdr = DAL.CBase.ExecuteReader(strSql);
                if (sdr.Read())
                {
                    flag = true;
                }
                else
                {
                    flag = false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (sdr != null)
                {
                    sdr.Close();
                    sdr.Dispose();
                }
            }

            return flag;
        }

        //判断当前操作员是否有权限
        [AjaxPro.AjaxMethod]
        public string GetRights_Flag()
        {
            string sOperatorID = Session["AccountID"].ToString().Trim();
            string HID = Session["HospitalID"].ToString().Trim();

            string Rights_Flag = "1";
            BLL.Admin.UserPower up = new UserPower();
            string sRights = up.getSysRights(sOperatorID, "PREPAY", HID);
            if (sRights.IndexOf(",收费,") < 0)
            {
                Rights_Flag = "0";
            }

            return Rights_Flag;
        }

        //绑定卡类型
        protected void Bind_CardType()
        {
            ArrayList AL = new ArrayList();
            AL.Add("HospitalID='" + hid_HospitalID.Value + "'");
            AL.Add("UseFlag='1'");
            AL.Add("UsageTypeCode<>'16'");
            DataSet ds = BLL.CardManagement.CardManagement.GetCardType(AL);
            if (ds.Tables[0].Rows.Count > 0)
            {
                int i = 0;
                for (i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    // Inserting each row at index 0 reverses the query order: rows A, B, C appear
                    // as C, B, A, and the last row becomes the default selection.
                    ddl_cardType.Items.Insert(0, new ListItem(ds.Tables[0].Rows[i]["CardName"].ToString(), ds.Tables[0].Rows[i]["CardType"].ToString()));
                }
            }
            // The client function getFee runs whenever the card type changes.
            ddl_cardType.Attributes.Add("onchange", "getFee()");
        }

        //绑定民族
        protected void Bind_Nation()
        {
            // Nations are bound with no placeholder, so the first nation is selected by default.
            DataSet ds = BLL.Card.Card.GetData_Nation();
            Drp_Nation.DataSource = ds;
            Drp_Nation.DataTextField = "NationName";
            Drp_Nation.DataValueField = "NationCode";
            Drp_Nation.DataBind();
        }

        //绑定国家
        protected void Bind_Country()
        {
            DataSet ds = BLL.Card.Card.GetData_Country();
            Drp_Country.DataSource = ds;
            Drp_Country.DataTextField = "CountryName";
            Drp_Country.DataValueField = "CountryCode";
            Drp_Country.DataBind();
        }

        //职业
        protected void Bind_Occupation()
        {
            DataSet ds = BLL.Card.Card.GetData_Occupation();
            Drp_Occupation.DataSource = ds;
            Drp_Occupation.DataTextField = "OccupationName";
            // Binds occupations and then puts a "请选择" item with an empty value on top, so an
            // untouched list saves an empty Occupation.
            Drp_Occupation.DataValueField = "OCcupationCode";
            Drp_Occupation.DataBind();
            ListItem itm = new ListItem("请选择", "");
            Drp_Occupation.Items.Insert(0, itm);
        }

        //绑证件类型
        protected void Bind_CertificateClass()
        {
            // Both text and value are the class name, so the name itself is what gets saved as
            // CertificateClass.
            DataSet ds = BLL.Card.Card.GetData_CertificateClass();
            Drp_CertificateClass.DataSource = ds;
            Drp_CertificateClass.DataTextField = "CertificateClassName";
            Drp_CertificateClass.DataValueField = "CertificateClassName";
            Drp_CertificateClass.DataBind();
            ListItem itm = new ListItem("请选择", "");
            Drp_CertificateClass.Items.Insert(0, itm);
        }

        //绑定费用类型
        protected void Bind_FeeType(ArrayList AL)
        {
            // The fee type string is both text and value, and there is no placeholder, so the
            // first fee type is the default.
            DataSet ds = BLL.Card.Card.GetData_FeeType(AL);
            Drp_FeeType.DataSource = ds;
            Drp_FeeType.DataTextField = "FeeType";
            Drp_FeeType.DataValueField = "FeeType";
            Drp_FeeType.DataBind();

        }
        //绑定保险类别
        protected void Bind_InsuranceType()
        {
            ArrayList AL = new ArrayList();
            AL.Add("HospitalID='" + hid_HospitalID.Value + "'");

            DataSet ds = BLL.Card.Card.GetData_InsuranceType2(AL);
            Drp_InsuranceType.DataSource = ds;
            Drp_InsuranceType.DataTextField = "InsuranceType";
            Drp_InsuranceType.DataValueField = "InsuranceType";
            Drp_InsuranceType.DataBind();
            ListItem itm = new ListItem("请选择…", "");
            Drp_InsuranceType.Items.Insert(0, itm);
        }
        //绑定联系人关系
        protected void Bind_RelationShip()
        {
            // Relationships are stored by code; the empty placeholder saves an empty LMRelation.
            DataSet ds = BLL.Card.Card.GetData_RelationShip();
            Drp_LmRelationShip.DataSource = ds;
            Drp_LmRelationShip.DataTextField = "RelationshipName";
            Drp_LmRelationShip.DataValueField = "RelationshipCode";
            Drp_LmRelationShip.DataBind();
            ListItem itm = new ListItem("请选择", "");
            Drp_LmRelationShip.Items.Insert(0, itm);
        }

        //获取病人扩展信息Hashtable
        protected Hashtable return_Extenssion_PatInfo_HT(string patientID)//新增
        {
            Hashtable HT = new Hashtable();

            HT.Add("PatientID", patientID);
            HT.Add("HospitalID", sesHID);

            HT.Add("Organization", txt_Organization.Text.Trim());               //单位
            HT.Add("Address", txt_Address.Text.Trim());                         //地址
            HT.Add("ZipCode", txt_ZipCode.Text.Trim());                         //邮编
            HT.Add("EMail", txt_Email.Text.Trim());                             //e-mail
            HT.Add("MobilePhone", txt_MobilePhone.Text.Trim());                 //手机
            HT.Add("HomePhone", txt_HomePhone.Text.Trim());                     //住宅电话
            HT.Add("BusinessPhone", txt_BusinessPhone.Text.Trim());             //工作电话
            HT.Add("Fax", txt_Fax.Text.Trim());                                 //传真

            HT.Add("LinkMan", txt_LinkMan.Text.Trim());                         //联系人姓名
            HT.Add("LMRelation", Drp_LmRelationShip.SelectedItem.Value.Trim()); //与联系人关系
            HT.Add("LMAddress", txt_LmAddress.Text.Trim());                     //地址
            HT.Add("LMZipCode", txt_LmZipCode.Text.Trim());                     //邮编
            HT.Add("LMPhone", txt_LmPhone.Text.Trim());                         //联系人电话
            HT.Add("LMFax", txt_LmFax.Text.Trim());                             //联系人传真

            HT.Add("ActiveServiceFlag", Drp_ActiveServiceFlag.SelectedItem.Value.Trim());//是否医院大会员
            HT.Add("InsuranceType", Drp_InsuranceType.SelectedItem.Value.Trim());//保险类别
            HT.Add("InsuranceID", txt_InsuranceID.Text.Trim());//保险号
            HT.Add("GeneticDisease", txt_GeneticDisease.Text.Trim());           //遗传病史
            HT.Add("Allergic", txt_Allergic.Text.Trim());                       //过敏史
            HT.Add("Password", txt_Password.Text.Trim());                         //密码

            return HT;
        }

        //获取病人扩展信息Hashtable
        protected Hashtable return_Extenssion_patInfo_HT_Up()//修改
        {
            Hashtable HT = new Hashtable();

            HT.Add("Organization", txt_Organization.Text.Trim());               //单位
            HT.Add("Address", txt_Address.Text.Trim());                         //地址
            HT.Add("ZipCode", txt_ZipCode.Text.Trim());                         //邮编
            HT.Add("EMail", txt_Email.Text.Trim());                             //e-mail
            HT.Add("MobilePhone", txt_MobilePhone.Text.Trim());                 //手机
            HT.Add("HomePhone", txt_HomePhone.Text.Trim());                     //住宅电话
            HT.Add("BusinessPhone", txt_BusinessPhone.Text.Trim());             //工作电话
            HT.Add("Fax", txt_Fax.Text.Trim());                                 //传真

            HT.Add("LinkMan", txt_LinkMan.Text.Trim());                         //联系人姓名
            HT.Add("LMRelation", Drp_LmRelationShip.SelectedItem.Value.Trim()); //与联系人关系
            HT.Add("LMAddress", txt_LmAddress.Text.Trim());                     //地址
            HT.Add("LMZipCode", txt_LmZipCode.Text.Trim());                     //邮编
            HT.Add("LMPhone", txt_LmPhone.Text.Trim());                         //联系人电话
            HT.Add("LMFax", txt_LmFax.Text.Trim());                             //联系人传真

            HT.Add("ActiveServiceFlag", Drp_ActiveServiceFlag.SelectedItem.Value.Trim());//是否医院大会员
            HT.Add("InsuranceType", Drp_InsuranceType.SelectedItem.Value.Trim());//保险类别
            HT.Add("InsuranceID", txt_InsuranceID.Text.Trim());//保险号
            HT.Add("GeneticDisease", txt_GeneticDisease.Text.Trim());           //遗传病史
            HT.Add("Allergic", txt_Allergic.Text.Trim());                       //过敏史
            HT.Add("Password", txt_Password.Text.Trim());//密码

            return HT;
        }

        //获取病人基本信息Hashtable
        protected Hashtable return_PatInfo_HT(string patientID)//新增
        {
            Hashtable HT = new Hashtable();

            HT.Add("PatientID", patientID);
            HT.Add("Operator", sesOperator);
            HT.Add("HospitalID", sesHID);

            HT.Add("OutpNo", txt_OutPNo.Text.Trim());
            HT.Add("InpNo", txt_InPNo.Text.Trim());
            HT.Add("Name", txt_Name.Text.Trim());
            HT.Add("enName", txt_EnName.Text.Trim());
            HT.Add("Sex", Drp_sex.SelectedItem.Value.Trim());//sex
            HT.Add("Birthday", Convert.ToDateTime(txt_Birthday.Text.Trim()));
            HT.Add("Country", Drp_Country.SelectedItem.Value.Trim());//国籍
            HT.Add("Native", hidNativeCode.Value.Trim());//籍贯
            HT.Add("Nation", Drp_Nation.SelectedItem.Value.Trim());//民族
            HT.Add("BloodType", Drp_BloodType.SelectedItem.Value.Trim());
            HT.Add("CertificateClass", Drp_CertificateClass.SelectedItem.Value.Trim());
            HT.Add("CertificateNo", txt_CertificateNo.Text.Trim());
            HT.Add("Marriage", Drp_Marriage.SelectedItem.Value.Trim());//婚姻状况
            HT.Add("Occupation", Drp_Occupation.SelectedItem.Value.Trim());//职业

            HT.Add("FeeType", Drp_FeeType.SelectedItem.Value.Trim());//费用类型
            HT.Add("VIPGrade", Convert.ToInt32(txt_Imp_person.Text.Trim()));
            HT.Add("PhoneticCode", txt_PhoneticCode.Text.Trim());
            HT.Add("WangCode", txt_WangCode.Text.Trim());

            HT.Add("OperDate", DateTime.Now);
            return HT;
        }

        //获取病人基本信息Hashtable
        protected Hashtable return_PatInfo_HT_Up()//修改
        {
            Hashtable HT = new Hashtable();

            
            HT.Add("OutpNo", txt_OutPNo.Text.Trim());
            HT.Add("InpNo", txt_InPNo.Text.Trim());
            HT.Add("Name", txt_Name.Text.Trim());
            HT.Add("enName", txt_EnName.Text.Trim());
            HT.Add("Sex", Drp_sex.SelectedItem.Value.Trim());//sex
            HT.Add("Birthday", Convert.ToDateTime(txt_Birthday.Text.Trim()));
            HT.Add("Country", Drp_Country.SelectedItem.Value.Trim());//国籍
            HT.Add("Native", hidNativeCode.Value.Trim());//籍贯
            HT.Add("Nation", Drp_Nation.SelectedItem.Value.Trim());//民族
            HT.Add("BloodType", Drp_BloodType.SelectedItem.Value.Trim());
            HT.Add("CertificateClass", Drp_CertificateClass.SelectedItem.Value.Trim());
            HT.Add("CertificateNo", txt_CertificateNo.Text.Trim());
            HT.Add("Marriage", Drp_Marriage.SelectedItem.Value.Trim());//婚姻状况
            HT.Add("Occupation", Drp_Occupation.SelectedItem.Value.Trim());//职业

            HT.Add("FeeType", Drp_FeeType.SelectedItem.Value.Trim());//费用类型
            HT.Add("VIPGrade", Convert.ToInt32(txt_Imp_person.Text.Trim()));
            HT.Add("PhoneticCode", txt_PhoneticCode.Text.Trim());
            HT.Add("WangCode", txt_WangCode.Text.Trim());
            
            HT.Add("OperDate", DateTime.Now);
            return HT;
        }

        //获取卡片信息Hashtable
        protected Hashtable return_CardInfo_HT(string patientID)
        {
            // New card rows start with every flag "0" and memo "新建". Page_Load fills txt_DateTime
            // on every request, so on save LastUseDate is that request-time string.
            Hashtable HT = new Hashtable();

            HT.Add("CardNo", txt_cardNo.Value.Trim());
            HT.Add("PatientID", patientID);
            HT.Add("CardFlag", "0");
            HT.Add("BlacklistFlag", "0");
            if (txt_DateTime.Text.Trim() != "")
            {
                HT.Add("LastUseDate", txt_DateTime.Text.Trim());
            }
            else
            {
                HT.Add("LastUseDate", DateTime.Today.ToString());
            }
            HT.Add("ActiveFlag", "0");
            HT.Add("UsageFlag", "0");
            HT.Add("Memo", "新建");
            HT.Add("CardType", ddl_cardType.SelectedValue);//卡类型
            HT.Add("HospitalID", hid_HospitalID.Value);

            return HT;
        }

        //获取卡片信息更新Hashtable
        protected Hashtable return_CardUpdateInfo_HT()
        {
            Hashtable HT = new Hashtable();

            HT.Add("PatientID", hid_PatID.Value);
            HT.Add("CardFlag", "0");
            HT.Add("BlacklistFlag", "0");
            if (txt_DateTime.Text.Trim() != "")
            {
                HT.Add("LastUseDate", txt_DateTime.Text.Trim());
            }
            else
            {
                HT.Add("LastUseDate", DateTime.Today.ToString());
            }
            HT.Add("ActiveFlag", "0");
            HT.Add("UsageFlag", "0");
            HT.Add("Memo", "新建");
            HT.Add("CardType", ddl_cardType.SelectedValue);//卡类型
            HT.Add("HospitalID", hid_HospitalID.Value);

            return HT;
        }

        //获取卡片操作信息Hashtable
        protected Hashtable return_CardOper_HT(string patientID)
        {
            Hashtable HT = new Hashtable();

            HT.Add("CardNo", txt_cardNo.Value.Trim());
            HT.Add("PatientID", patientID);
            HT.Add("CardOperate", "0");//操作类型
            HT.Add("OperMemo", "发卡");
            if (txt_DateTime.Text.Trim() != "")
            {
                HT.Add("OperDate", txt_DateTime.Text.Trim());
            }
            else
            {
                HT.Add("OperDate", DateTime.Today.ToString());
            }

            HT.Add("Operator", sesOperator);
            HT.Add("HospitalID", hid_HospitalID.Value);

            return HT;
        }

        //插入保险信息Hashtable
        protected Hashtable return_Insurance_HT()
        {
            // Takes the patient ID straight from txt_patID, not the ID resolved during save.
            Hashtable HT = new Hashtable();

            HT.Add("PatientID", txt_patID.Text.Trim());
            HT.Add("OperDate", DateTime.Now);
            HT.Add("Operator", sesOperator);
            HT.Add("HospitalID", sesHID);

            return HT;
        }

        //读卡的时候从数据库读到病人信息
        [AjaxPro.AjaxMethod]
        public DataTable GetPatient_Info(string PID, string HID)
        {
            ArrayList AL = new ArrayList();
            AL.Add("PM.Hospitalid='" + SqlEscape(Session["HospitalID"].ToString()) + "'");
            AL.Add("PM.PatientID='" + SqlEscape(PID) + "'");

            DataSet ds = BLL.Card.Card.GetDat_PatMaster_Exteninfo(AL);
            return ds.Tables[0];
        }

        //通过保险号得到病人ID信息AJAX_GET

        [AjaxPro.AjaxMethod]
        public string GetPatient_PatientID(string Hid,string InsuraceType ,string InsuranceNO)
        {
            // The Hid argument is ignored in favour of the session hospital; the patient ID is
            // whatever the BLL finds for this insurance type and number.
            return BLL.Card.Card.Get_PatId_InsuranceNO(Session["HospitalID"].ToString(),InsuraceType, InsuranceNO);
        }
        [AjaxPro.AjaxMethod]
        public bool GetPatient_InsuranceNO_Bool(string Hid,string InsuraceType, string InsuranceNO)
        {
            // Same lookup as above, reduced to a yes/no answer.
            return BLL.Card.Card.Check_Pat_InsuranceNO_Bool(Session["HospitalID"].ToString(),InsuraceType, InsuranceNO);
        }

        //得到一卡通的卡费
        [AjaxPro.AjaxMethod]
        public string GetCardFee(string cardType)
        {
            ArrayList AL = new ArrayList();
            if (Session["HospitalID"] == null)
            {
                return "error";
            }
            AL.Add("HospitalID='" + Session["HospitalID"].ToString() + "'");
            AL.Add("UsageTypeCode='" + SqlEscape(cardType) + "'");
            AL.Add("UseFlag='1'");

            DataSet ds = BLL.CardManagement.CardManagement.GetCardType(AL);
            if (ds.Tables.Count > 0)
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    return ds.Tables[0].Rows[0]["Price"].ToString();
                }
            }
            return "error";
        }

        //卡是否挂失 AJAX_GET
        [AjaxPro.AjaxMethod]
        public string CardFlag(string CardNo, string Hid)
        {
            // Card status by number. "9" is returned when no row exists; otherwise the first row's
            // CardFlag is returned as stored.
            ArrayList AL = new ArrayList();
            AL.Add("CardNo='" + SqlEscape(CardNo) + "'");
            AL.Add("HospitalID='" + SqlEscape(Session["HospitalID"].ToString()) + "'");
            DataTable dt = BLL.Card.Card.Card_Master_Info(AL);
            string CardFlag = "9";
            if (dt.Rows.Count > 0)
            {
                CardFlag = dt.Rows[0]["CardFlag"].ToString();
            }

            return CardFlag;
        }

        //病人是否发卡 AJAX_GET
        [AjaxPro.AjaxMethod]
        public string Card_Master_Info(string PatientID, string HospitalID)
        {
            // Returns "1" if the patient has any card with CardFlag 0 or 1 in the session
            // hospital, otherwise "0". Rows with any other flag are not counted.
            ArrayList AL = new ArrayList();
            AL.Add("PatientID='" + SqlEscape(PatientID) + "'");
            AL.Add("HospitalID='" + SqlEscape(Session["HospitalID"].ToString()) + "'");

            AL.Add("(CardFlag='0' or CardFlag='1')");

            DataTable dt = BLL.Card.Card.Card_Master_Info(AL);
            string IfCardInfo = "0";//默认此病人没有新增的卡
            if (dt.Rows.Count > 0)
            {
                IfCardInfo = "1";//此病人有卡
            }
            return IfCardInfo;
        }

        //通过卡号得到病人ID AJAX_GET
        [AjaxPro.AjaxMethod]
        public string GetPatientID(string CarNo, string HospitalID)
        {
            // Returns the patient ID of the first card row with this number whose CardFlag is 0 or
            // 1, or an empty string when none matches.
            string PatientID = "";
            ArrayList AL = new ArrayList();
            AL.Add("CardNo='" + SqlEscape(CarNo) + "'");
            AL.Add("HospitalID='" + SqlEscape(Session["HospitalID"].ToString()) + "'");
            AL.Add("(CardFlag='0' or CardFlag='1')");
            DataTable dt = BLL.Card.Card.Card_Master_Info(AL);
            if (dt.Rows.Count > 0)
            {
                PatientID = dt.Rows[0]["PatientID"].ToString();
            }
            return PatientID;
        }

        //保险改变触发事件 AJAX_GET
        [AjaxPro.AjaxMethod]
        public string InsuranceTypeSelectedFeeType(string InsuranceType)
        {
            // Passes the insurance type to the BLL and returns its string unchanged.
            string returnDataStr = BLL.CardManagement.CardManagement.InsuranceTypeSelectedFeeType(InsuranceType);

            return returnDataStr;
        }

        //保险改变触发事件 AJAX_GET 只有保险类别用到
        [AjaxPro.AjaxMethod]
        public DataTable InsuranceTypeSelectedFeeType2()
        {
            ArrayList AL = new ArrayList();
            // The filter built here has no effect on the result, because Bind_FeeType2 ignores its
            // argument.
            AL.Add("HospitalID='" + sesHID + "'");
            DataTable dt = Bind_FeeType2(AL);
            return dt; ;
        }

        //绑定费用类型 
        public DataTable Bind_FeeType2(ArrayList AL)
        {
            DataTable dt = BLL.CardManagement.CardManagement.GetFeeTypeInur(Session["HospitalID"].ToString());
            return dt;
        }
    }
}
