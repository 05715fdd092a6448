/*
 * Shows every card of one patient, taken from the PatID query value, each with its most recent
 * operation. The cards appear in a paged, sortable grid under a header holding the patient's
 * numbers, name, sex and age. Conditions are kept in ViewState so the sorting handler can rebuild
 * the SQL, and CreateObjSrcPara passes the SQL, sort column and direction to the ObjectDataSource.
 * On first load, a second, direct query fills the header text boxes.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web.Security;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Collections;
using System.Web;
using System.Web.UI;
using BLL;


namespace Web.CardManagement
{
    public partial class CardListByPatID : System.Web.UI.Page
    {
        private string strHospitalID = "";
        /// <summary>
        /// The derived table adds the operator's name from G_B_Worker through a left join, so an
        /// unmatched operator gives a NULL name. It is aliased Card_Operate_Info so the conditions
        /// and columns can name it like the base table.
        /// </summary>
        private string strTableName = "Card_Master_Info,(select C.CardNo,C.PatientID,C.CardOperate,C.OperMemo,C.OperDate,C.Cost,C.HospitalID,G.Name as Operator from Card_Operate_Info C left join G_B_Worker G on C.Operator=G.WorkerID and C.HospitalID=G.HospitalID) as Card_Operate_Info";
        protected void Page_Load(object sender, EventArgs e)
        {
            HisControl.HisLogin.ChkSession("");
            HisControl.HisLogin.SetHeaderNoCache();
            if (Session["HospitalID"] != null)
            {
                strHospitalID = Session["HospitalID"].ToString();
            }
            // Stays empty without a PatID query value, and then matches only cards with an empty
            // patient ID.
            string strPatID = "";
            if (Request.QueryString["PatID"] != null)
            {
                strPatID = Request.QueryString["PatID"];
            }

            if (!IsPostBack)
            {
                ArrayList str_arrlist = new ArrayList();

                // Single quotes are doubled before the patient ID is embedded in the condition.
                str_arrlist.Add("Card_Master_Info.PatientID='" + strPatID.Replace("'", "''") + "'");
                str_arrlist.Add("Card_Master_Info.PatientID=Card_Operate_Info.PatientID");
                str_arrlist.Add("Card_Master_Info.CardNo=Card_Operate_Info.CardNo");
                str_arrlist.Add("Card_Master_Info.HospitalID=Card_Operate_Info.HospitalID");
                str_arrlist.Add("Card_Master_Info.HospitalID='" + strHospitalID + "'");
                // Keeps only the operation row whose OperDate is the card's latest. The inner
                // Card_Operate_Info is the base table, and two operations that share the latest
                // date both appear.
                str_arrlist.Add("OperDate=(select max(OperDate) from Card_Operate_Info where  Card_Master_Info.CardNo=Card_Operate_Info.CardNo and Card_Master_Info.HospitalID=Card_Operate_Info.HospitalID)");

                ViewState["str_arr"] = str_arrlist;
                string strQueryString = Get_SQL(strTableName, str_arrlist);
                // The default order is card number ascending, so the first sort click turns it to
                // descending.
                ViewState["SortExpression"] = "Card_Master_Info.cardno";

                ViewState["SortDirection"] = "asc";
                string order = ViewState["SortExpression"].ToString();
                string orderType = ViewState["SortDirection"].ToString();
                Bind(strQueryString, order, orderType);
                ViewState["Page_Index"] = 0;
                sgv1.PageIndex = (int)ViewState["Page_Index"];
                // A fresh list with unqualified column names, since the patient query reads
                // Pat_Master_Info alone.
                str_arrlist = new ArrayList();
                str_arrlist.Add("PatientID='" + strPatID.Replace("'", "''") + "'");
                str_arrlist.Add("HospitalID='" + strHospitalID + "'");
                strQueryString = Get_PatInfo_SQL(str_arrlist);
                DataTable dtPatInfo = BLL.BLL.getDataTable(strQueryString);
                // With no matching patient, the header boxes stay empty while the grid still
                // binds.
                if (dtPatInfo != null && dtPatInfo.Rows.Count > 0)
                {
                    txt_patID.Text = strPatID;
                    txt_outpNo.Text = dtPatInfo.Rows[0]["OutpNo"].ToString();
                    txt_inpNo.Text = dtPatInfo.Rows[0]["InpNo"].ToString();
                    txt_name.Text = dtPatInfo.Rows[0]["name"].ToString();
                    txt_sex.Text = dtPatInfo.Rows[0]["Sex"].ToString();
                    // Age is datediff in years, which counts the year boundaries crossed, so
                    // someone born in December counts as 1 in the next January.
                    txt_age.Text = dtPatInfo.Rows[0]["age"].ToString();
                }
            }
        }

        private void Bind(string strSQL, string order, string orderType)
        {
            CreateObjSrcPara(objSrcGridView, strSQL, order, orderType);
        }

        /// <summary>
        /// 为ObjectDataSource对象初始化Select参数
        /// </summary>
        /// <param name="objSrc">ObjectDataSource对象</param>
        public void CreateObjSrcPara(ObjectDataSource objSrc, string strSQL, string order, string orderType)
        {
            //清空Select查询时的参数
            objSrc.SelectParameters.Clear();

            //建立Select参数
            objSrc.SelectMethod = "GetOnePageData";
            Parameter _SQL = new Parameter("strSQL", TypeCode.String);
            Parameter _Order = new Parameter("order", TypeCode.String);
            Parameter _OrderType = new Parameter("orderType", TypeCode.String);
            objSrc.SelectParameters.Add(_SQL);
            objSrc.SelectParameters.Add(_Order);
            objSrc.SelectParameters.Add(_OrderType);
            _SQL.DefaultValue = strSQL;
            _Order.DefaultValue = order;
            _OrderType.DefaultValue = orderType;
        }

        protected void sgv1_RowCommand(object sender, GridViewCommandEventArgs e)
        {
        }

        protected void sgv1_Sorting(object sender, GridViewSortEventArgs e)
        {
            ViewState["SortExpression"] = e.SortExpression;

            if (ViewState["SortDirection"] == null)
            {
                ViewState["SortDirection"] = "asc";
            }
            else
            {
                // The direction flips on every sort, even when a new column is chosen.
                if (ViewState["SortDirection"].ToString() == "asc")
                {
                    ViewState["SortDirection"] = "desc";
                }
                else
                {
                    ViewState["SortDirection"] = "asc";
                }
            }
            // The saved conditions and the same table expression rebuild the query, so only the
            // order and direction change.
            string strQueryString = Get_SQL(strTableName, ViewState["str_arr"] as ArrayList);
            string order = ViewState["SortExpression"].ToString();
            string orderType = ViewState["SortDirection"].ToString();
            Bind(strQueryString, order, orderType);
        }

        protected void sgv_Sorted(object sender, EventArgs e)
        {
            // Restores the page saved by the paging handler, or the first page when none was
            // saved.
            if (ViewState["Page_Index"] != null)
            {
                sgv1.PageIndex = (int)ViewState["Page_Index"];
            }
            else
            {
                sgv1.PageIndex = 0;
            }

        }

        protected void sgv1_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            sgv1.PageIndex = e.NewPageIndex;
            ViewState["Page_Index"] = e.NewPageIndex;
        }
        private String Get_SQL(string strTable, ArrayList AL)
        {
            string[] strTables = new string[] { strTable };
            // CASE expressions turn flag and operation codes into display text, and a code with no
            // WHEN branch, such as an ActiveFlag other than 0, yields NULL. creatDate is the
            // latest OperDate among the card's operations with CardOperate '0'.
            string[] Fie = new string[] { "Card_Master_Info.cardno", "case CardFlag when 0 then '在用' when 1 then '挂起' when 2 then '注销' when 3 then '报废' end as CardFlagName", 
           "creatDate=(select max(OperDate) from Card_Operate_Info c where c.CardNo=Card_Master_Info.CardNo and c.CardOperate='0' and c.HospitalID=Card_Master_Info.HospitalID)", 
           "case BlacklistFlag when 0 then '否' when 1 then '是' end as BlacklistFlagName", "LastUseDate", "case ActiveFlag when 0 then '可用' end as ActiveFlagName", "Memo", 
           "CardType=(select UsageType as CardName from Card_Usage_Type where UsageTypeCode=Card_Master_Info.CardType  and HospitalID=Card_Master_Info.HospitalID)", 
           "case CardOperate  when 0 then '发卡' when 1 then '挂起' when 2 then '注销' when 3 then '报废'  when 5 then '重新起用'  when 7 then '列入黑名单' when 8 then '取消黑名单' end as CardOperateName", 
           "OperMemo", "OperDate", "Operator", "Cost", "tempRowNumber" };
            return DBSelect.GetSqlByCondition(strTables, Fie, AL);
        }

        private String Get_PatInfo_SQL(ArrayList al)
        {
            string[] strTable = new string[] { "Pat_Master_Info" };//表名
            // Page_Load reads only the first row of this result.
            string[] Fie = new string[] { "Name", "Sex", "Birthday", "OutpNo", "InpNo", "datediff(year,birthday,getdate()) as age" };

            return DBSelect.GetSqlByCondition(strTable, Fie, al);
        }
    }
}
