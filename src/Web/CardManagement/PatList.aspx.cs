/*
 * Lists the patients of the session's hospital in a paged, sortable grid, where a row is picked by
 * double-click; the list can be narrowed by card number. Page_Load turns the '|'-separated para
 * query value into SQL condition strings and saves them in ViewState. It then passes the built
 * SQL, sort column and direction to the ObjectDataSource through CreateObjSrcPara. Sorting
 * rebuilds the SQL from those conditions with the direction flipped, and the paging and sorted
 * handlers keep the page index in ViewState.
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
using BLL;

namespace Web.CardManagement
{
    public partial class PatList : System.Web.UI.Page
    {
        /// <summary>
        /// Stays empty without a session HospitalID, so the hospital condition then compares
        /// against an empty string.
        /// </summary>
        private string strHospitalID = "";
        protected void Page_Load(object sender, EventArgs e)
        {
            HisControl.HisLogin.ChkSession("");
            HisControl.HisLogin.SetHeaderNoCache();
            Response.ContentType = "text/html";
            Response.Buffer = true;
            Response.ExpiresAbsolute = DateTime.Now.AddDays(-1);
            Response.AddHeader("pragma", "no-cache");
            Response.AddHeader("cache-control", "");
            Response.CacheControl = "no-cache";
            if (Session["HospitalID"] != null)
            {
               strHospitalID = Session["HospitalID"].ToString();
            }
            if (!IsPostBack)
            {
                ArrayList str_arrlist = new ArrayList();
                str_arrlist.Add("Pat_Master_Info.HospitalID='" + strHospitalID + "'");
                str_arrlist.Add("Pat_Master_Info.HospitalID=Pat_Extension_Info.HospitalID");
                str_arrlist.Add("Pat_Master_Info.PatientID=Pat_Extension_Info.PatientID");

                if (Request.QueryString["para"] != null)
                {
                    // para must split into at least six parts, because the card number is always
                    // read from the sixth part; fewer parts throw IndexOutOfRangeException.
                    string[] para = Request.QueryString["para"].Split('|');
                    if (para[0] != "") str_arrlist.Add("Pat_Master_Info.PatientID='" + para[0].Replace("'", "''") + "'");
                    // Single quotes are doubled. The name must match exactly, and an empty sex
                    // part means no sex filter.
                    if (para[1] != "") str_arrlist.Add("Pat_Master_Info.Name='" + para[1].Replace("'", "''") + "'");
                    if (para[2] != "") str_arrlist.Add("Pat_Master_Info.sex='" + para[2].Replace("'", "''") + "'");
                    if (para[3] != "") 
                    {
                        // Both age values must parse as Int16, or Convert throws FormatException.
                        int intAge =Convert.ToInt16(para[3]);
                        int intAgeNo = 0;
                        if (para[4] != "") intAgeNo = Convert.ToInt16(para[4]);

                        // Example: age 40 with spread 0 gives birthdays from 41 years before today
                        // up to 40 years before today.
                        String strStartDate = DateTime.Today.AddYears(-(intAge-intAgeNo)).ToString();
                        String strEndDate = DateTime.Today.AddYears(-(intAge + intAgeNo) - 1).ToString();

                        str_arrlist.Add("Birthday<='" + strStartDate + "'");
                        str_arrlist.Add("Birthday>='" + strEndDate + "'");
                    }
                    // The card number condition relies on the Card_Master_Info left join in
                    // Get_SQL.
                    if (para[5] != "") str_arrlist.Add("Card_Master_Info.CardNo='" + para[5].Replace("'", "''") + "'");
                }

                // Saved so the sorting handler can rebuild the same query on later postbacks.
                ViewState["str_arr"] = str_arrlist;
                string strQueryString = Get_SQL(str_arrlist);
                ViewState["SortExpression"] = "Pat_Master_Info.PatientID";

                // Starting at ascending means the first sort click gives descending.
                ViewState["SortDirection"] = "asc";
                string order = ViewState["SortExpression"].ToString();
                string orderType = ViewState["SortDirection"].ToString();
                Bind(strQueryString, order, orderType);
                ViewState["Page_Index"] = 0;
                sgv1.PageIndex = (int)ViewState["Page_Index"];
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
            // The names must match GetOnePageData's parameters, because ObjectDataSource selects
            // the method by parameter names. The Clear call above stops each sort from adding
            // duplicates.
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

        protected void sgv1_Sorting(object sender, GridViewSortEventArgs e)
        {
            ViewState["SortExpression"] = e.SortExpression;

            if (ViewState["SortDirection"] == null)
            {
                ViewState["SortDirection"] = "asc";
            }
            else
            {
                // The direction alternates on every sort, whichever column was clicked.
                if (ViewState["SortDirection"].ToString() == "asc")
                {
                    ViewState["SortDirection"] = "desc";
                }
                else
                {
                    ViewState["SortDirection"] = "asc";
                }
            }
            string strQueryString = Get_SQL(ViewState["str_arr"] as ArrayList);
            string order = ViewState["SortExpression"].ToString();
            string orderType = ViewState["SortDirection"].ToString();
            Bind(strQueryString, order, orderType);
        }

        protected void sgv_Sorted(object sender, EventArgs e)
        {
            // Reapplies the page index saved in PageIndexChanging, defaulting to the first page.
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

        protected void sgv1_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                // The loop stops before the last cell, leaving it without the tooltip.
                for (int i = 0; i < e.Row.Cells.Count - 1; i++)
                {
                    e.Row.Cells[i].ToolTip = "双击行即可选择！";
                }
                e.Row.Style.Value = "cursor:hand";
                // Rows get no id attribute, and a double-click runs choice() with no argument.
                e.Row.Attributes.Add("ondblclick", "choice()");
            }
        }
        private String Get_SQL(ArrayList AL)
        {
            // The joins live in this table string. Left joins turn occupation, country, nation and
            // area codes into names, and a code with no match gives NULL. Card_Master_Info
            // supplies the card number that the conditions filter on.
            string[] strTable = new string[] { " Pat_Master_Info left join Pat_Extension_Info on Pat_Master_Info.HospitalID=Pat_Extension_Info.HospitalID and Pat_Master_Info.PatientID=Pat_Extension_Info.PatientID left join G_S_Occupation on Pat_Master_Info.Occupation=G_S_Occupation.OccupationCode left join G_S_Country on Pat_Master_Info.Country=G_S_Country.CountryCode left join G_S_Nation on Pat_Master_Info.Nation=G_S_Nation.NationCode left join G_S_Area on Pat_Master_Info.Native=G_S_Area.AreaCode left join Card_Master_Info on Pat_Master_Info.PatientID=Card_Master_Info.PatientID and Pat_Master_Info.HospitalID=Card_Master_Info.HospitalID " };//表名
            // Style 120 of convert yields yyyy-mm-dd, so varchar(10) keeps only the date part of
            // Birthday.
            string[] Fie = new string[] { "Pat_Master_Info.PatientID", "Name", "Sex", "convert(varchar(10),Birthday,120) Birthday", "AreaName Native", "NationName Nation", "Marriage", "OccupationName Occupation", "CountryName Country", "organization"};
            return DBSelect.GetSqlByCondition(strTable, Fie, AL);
        }
    }
}
