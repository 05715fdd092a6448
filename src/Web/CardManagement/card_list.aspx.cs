/*
 * Lists patient cards joined with their patient master and extension records, and changes a card's
 * state through an AjaxPro call. On first load and on search, the page builds a list of SQL WHERE
 * conditions and keeps it in ViewState. Get_SQL turns that list into a query string, and Bind
 * hands the query with a sort column and direction to the grid's ObjectDataSource as select
 * parameters. Sorting and paging reuse the stored conditions and page index. Row binding adds
 * action buttons chosen by CardFlag, and setState runs one SQL batch that updates the card, logs
 * the operation and, for a replacement, inserts the new card.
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
using System.Data.SqlClient;
using BLL;
namespace Web.CardManagement
{
    public partial class CardList : System.Web.UI.Page
    {
        /// <summary>
        /// Set from Session on every load and again in setState; it stays "" when the session has
        /// no HospitalID, and it is always escaped before going into SQL literals.
        /// </summary>
        private string  strHospitalID="";

        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs on every request, postbacks included. Registering the type with AjaxPro is what
            // lets client script call the [AjaxPro.AjaxMethod] setState below.
            HisControl.HisLogin.ChkSession("");
            HisControl.HisLogin.SetHeaderNoCache();
            AjaxPro.Utility.RegisterTypeForAjax(typeof(CardList));
            if(Session["HospitalID"] != null)
            {
                strHospitalID=Session["HospitalID"].ToString();
            }
            if(!IsPostBack)
            {
                ArrayList arrList = new ArrayList();
                // Each row whose pvalue is not "1" adds a restriction to this hospital. With no
                // rows or pvalue "1", cards of all hospitals are listed, and two qualifying rows
                // would add the same condition twice.
                SqlDataReader sdr = GetFlag(strHospitalID);
                if(sdr.HasRows==true)
                {
                    while(sdr.Read())
                    {
                        if(sdr["pvalue"].ToString()!="1")  
                            arrList.Add("Card_Master_Info.HospitalID='"+SqlEscape(strHospitalID)+"'");
                    }
                }
                    // The reader must be closed here because GetFlag returns it open.
                    sdr.Close();
                    sdr.Dispose();
                    
                // Only UsageFlag '0' is filtered on first load; the four conditions after it are
                // the joins that tie the three tables together by HospitalID and PatientID.
                arrList.Add("UsageFlag='0'");
                arrList.Add("Card_Master_Info.HospitalID=Pat_Master_Info.HospitalID");
                arrList.Add("Card_Master_Info.PatientID=Pat_Master_Info.PatientID");
                arrList.Add("Card_Master_Info.HospitalID=Pat_Extension_Info.HospitalID");
                arrList.Add("Card_Master_Info.PatientID=Pat_Extension_Info.PatientID");             
                                       
                // Kept so sgv1_Sorting can rebuild the same query without the search fields.
                this.ViewState["str_arr"]=arrList;
                string sqlStr = Get_SQL(null,null,arrList);
                // The columns are qualified with the table name because PatientID is selected from
                // more than one joined table.
                this.ViewState["SortExpression"] = "Card_Master_Info.PatientID,Card_Master_Info.CardNo";
                this.ViewState["SortDirection"] = "asc";
                string order = this.ViewState["SortExpression"].ToString();
                string orderType = this.ViewState["SortDirection"].ToString();
                Bind(sqlStr,order,orderType);
                this.ViewState["Page_Index"] = 0;
                txt_date.Text=getDate();
            }
        }

        
        private string getDate()
        {
            string Date="";
            Date=System.DateTime.Now.Year.ToString();
            {
                int month = System.DateTime.Now.Month;
                int day = System.DateTime.Now.Day;
                if(month<10)
                {
                    Date+="-0"+month;
                }
                else
                {
                    Date+="-"+month;
                }

                if(day<10)
                {
                    Date+="-0"+day;
                }
                else
                {
                    Date+="-"+day;
                }
            return Date;
            }
        }

        /// <summary>
        /// Doubles single quotes so a value stays inside its quoted SQL literal, for example a'b
        /// becomes a''b. A null value becomes "".
        /// </summary>
        private static string SqlEscape(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }
        
        protected void btn_search_click(object sender, EventArgs e)
        {
            // h_value must hold at least 13 pipe-separated parts, indexes 0 to 12; fewer makes the
            // index reads below throw.
            string[] value = h_value.Value.Split('|');
            ArrayList al = new ArrayList();
            SqlDataReader sdr = GetFlag(strHospitalID);
            if(sdr.HasRows==true)
            {
                while(sdr.Read())
                {
                        if(sdr["pvalue"].ToString()!="1")
                           al.Add("Card_Master_Info.HospitalID='"+SqlEscape(strHospitalID)+"'");
                }
            }
                    sdr.Close();
                    sdr.Dispose();
            
            
            // Unlike the first load, UsageFlag is filtered only when value[6] is filled in.
            al.Add("Card_Master_Info.HospitalID=Pat_Master_Info.HospitalID");
            al.Add("Card_Master_Info.HospitalID=Pat_Extension_Info.HospitalID");
            al.Add("Card_Master_Info.PatientID=Pat_Master_Info.PatientID");
            al.Add("Card_Master_Info.PatientID=Pat_Extension_Info.PatientID");
            if(value[0] != "")
            {
                al.Add("Card_Master_Info.PatientID='"+SqlEscape(value[0])+"'");
            }
            if(value[1] != "")
            {
                al.Add("OutpNo='"+SqlEscape(value[1])+"'");
            }
            if(value[2] != "")
            {
                al.Add("InpNo='"+SqlEscape(value[2])+"'");
            }
            if(value[3] != "")
            {
                al.Add("Name='"+SqlEscape(value[3])+"'");
            }
            if(value[4] != "")
            {
                al.Add("Sex='"+SqlEscape(value[4])+"'");
            }
            if(value[5] != "")
            {
                // Both bounds use the same value, so only an exact Birthday match passes.
                al.Add("Birthday<='"+SqlEscape(value[5])+"'");
                al.Add("Birthday>='"+SqlEscape(value[5])+"'");
            }
            if(value[6] != "")
            {
                al.Add("UsageFlag='"+SqlEscape(value[6])+"'");
            }
            if(value[7] != "")
            {
                // The start and end dates are widened to whole days, from midnight to
                // 23:59:59.999.
                al.Add("OperDate>='"+SqlEscape(value[7])+" 00:00:00.000'");
            }
            if(value[8] != "")
            {
                al.Add("OperDate<='"+SqlEscape(value[8])+" 23:59:59.999'");
            }
            // Each checked flag (value 9 to 12 equal to "1") adds "or CardFlag='n'" to s, and each
            // unchecked flag excludes n. For example, with 9 and 11 checked, s becomes
            // "(CardFlag='0'or CardFlag='2')" after Substring(2) strips the leading "or", and
            // flags 1 and 3 are excluded. With none checked, all four flags are excluded.
            string s = "";
            if(value[9] == "1")
            {
                s = s + "or CardFlag='0'";
            }
            else
            {
                al.Add("CardFlag!='0'");
            }
            if(value[10] == "1")
            {
                s = s + "or CardFlag='1'";
            }
            else
            {
                al.Add("CardFlag!='1'");
            }
            if(value[11] == "1")
            {
                s = s + "or CardFlag='2'";
            }
            else
            {
                al.Add("CardFlag!='2'");
            }
            if(value[12] == "1")
            {
                s = s + "or CardFlag='3'";
            }
            else
            {
                al.Add("CardFlag!='3'");
            }
            if(s != "")
            {
                s = s.Substring(2);
                s = "(" + s + ")";
                al.Add(s);
            }
            // The new conditions replace the stored ones, and the sort and page index go back to
            // their defaults.
            this.ViewState["str_arr"]=al;
            string sqlStr = Get_SQL(null,null,al);
            this.ViewState["SortExpression"] = "Card_Master_Info.PatientID,Card_Master_Info.CardNo";
            this.ViewState["SortDirection"] = "asc";
            string order = this.ViewState["SortExpression"].ToString();
            string orderType = this.ViewState["SortDirection"].ToString();
            Bind(sqlStr,order,orderType);
            this.ViewState["Page_Index"] = 0;
            this.sgv1.PageIndex = (int)this.ViewState["Page_Index"];
        }

        /// <summary>
        /// Only configures the data source; the query itself runs when the grid binds through
        /// objSrcGridView.
        /// </summary>
        private void Bind(string strSQL, string order, string orderType)
		{   
            CreateObjSrcPara(objSrcGridView, strSQL, order, orderType);
		}

        /// <summary>
        /// Clears the old parameters and adds three string parameters whose names must match the
        /// parameters of the GetOnePageData select method. The values are set through DefaultValue
        /// on the same Parameter objects after they are added.
        /// </summary>
        public void CreateObjSrcPara(ObjectDataSource objSrc, string strSQL, string order, string orderType)
        {
            
            System.Web.UI.WebControls.Parameter pstrSQL;
            System.Web.UI.WebControls.Parameter porder;
            System.Web.UI.WebControls.Parameter porderType;

            objSrc.SelectParameters.Clear();
            objSrc.SelectMethod = "GetOnePageData";
            pstrSQL = new Parameter("strSQL", TypeCode.String);
            porder = new Parameter("order", TypeCode.String);
            porderType = new Parameter("orderType", TypeCode.String);

            objSrc.SelectParameters.Add(pstrSQL);
            objSrc.SelectParameters.Add(porder);
            objSrc.SelectParameters.Add(porderType);

            pstrSQL.DefaultValue=strSQL;
            porder.DefaultValue=order;
            porderType.DefaultValue=orderType;
        }

        /// <summary>
        /// The direction toggles on every sort event, whatever the column. So after an ascending
        /// sort on one column, clicking another column sorts it descending.
        /// </summary>
        protected void sgv1_Sorting(object sender, GridViewSortEventArgs e)
        {
            this.ViewState["SortExpression"] = e.SortExpression;
            if (this.ViewState["SortDirection"] == null)
            {
                this.ViewState["SortDirection"] = "asc";
            }
            else
            {
                if (this.ViewState["SortDirection"].ToString() == "asc")
                {
                    this.ViewState["SortDirection"] = "desc";
                }
                else
                {
                    this.ViewState["SortDirection"] = "asc";
                }
            }

            // Rebuilds the query from the conditions stored by the last load or search.
            string sqlStr = Get_SQL(null,null,this.ViewState["str_arr"] as ArrayList);
            string order = this.ViewState["SortExpression"].ToString();
            // Bare PatientID and CardNo from the grid get the Card_Master_Info prefix, the same
            // form as the default sort expression.
            if(order=="PatientID")
            {
                order="Card_Master_Info."+order;
            }
            if(order=="CardNo")
            {
                order="Card_Master_Info."+order;
            }
            string orderType = this.ViewState["SortDirection"].ToString();
            Bind(sqlStr,order,orderType);
        }

        /// <summary>
        /// Puts back the page index saved by sgv1_PageIndexChanging, so a sort does not send the
        /// grid back to the first page.
        /// </summary>
        protected void sgv_Sorted(object sender, EventArgs e)
        {
            
            if (this.ViewState["Page_Index"] != null)
            {
                this.sgv1.PageIndex = (int)this.ViewState["Page_Index"];
            }
            else
            {
                this.sgv1.PageIndex = 0;
            }
        }

        protected void sgv1_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            this.sgv1.PageIndex = e.NewPageIndex;
            // Saved so the sort handler can restore it.
            this.ViewState["Page_Index"] = e.NewPageIndex;
        }

        protected void sgv1_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                // The cast assumes the select method yields rows wrapped as DataRowView.
                DataRowView rowview = (DataRowView)e.Row.DataItem;
                 // Cells 9 and 10 are rebuilt with HTML-encoded patient id and name, so stored
                 // text cannot inject markup.
                 e.Row.Cells[9].Text="<a href='#' title='查看病人卡列表' onclick=\"OpenCardList()\">"
                                +HttpUtility.HtmlEncode(rowview["patientid"].ToString().Trim())
                                +"</a>";
                 e.Row.Cells[10].Text = HttpUtility.HtmlEncode(rowview["Name"].ToString().Trim());
                // The button name attribute holds an operation code: 1, 2 and 4 for CardFlag 0,
                // and 5, 3, 2 and 4 for CardFlag 1. These are values that setState handles in
                // p[1]. Rows with CardFlag 2 or 3 get no buttons from this code.
                if(rowview["CardFlag"].ToString()=="0")
                {
                e.Row.Cells[0].Text="<input type='button' name='1' value='挂起' class='htc_btn'  onclick=\"if(confirm('您确定要挂起吗？'))operate();else return false;\"  />";
                e.Row.Cells[2].Text="<input type='button' name='2' value='注销' class='htc_btn'  onclick=\"if(confirm('您确定要注销吗？'))operate();else return false;\"  />";
                e.Row.Cells[3].Text="<input type='button' name='4' value='换卡' class='htc_btn'  onclick=\"operate();\"  />";
                }
                else if(rowview["CardFlag"].ToString()=="1")
                {
                e.Row.Cells[0].Text="<input type='button' name='5' value='起用' class='htc_btn' onclick=\"if(confirm('您确定要起用吗？'))operate();else return false;\"  />";
                e.Row.Cells[1].Text="<input type='button' name='3' value='报废' class='htc_btn'  onclick=\"if(confirm('您确定要报废吗？'))operate();else return false;\"  />";
                e.Row.Cells[2].Text="<input type='button' name='2' value='注销' class='htc_btn'  onclick=\"if(confirm('您确定要注销吗？'))operate();else return false;\"  />";
                e.Row.Cells[3].Text="<input type='button' name='4' value='换卡' class='htc_btn'  onclick=\"operate();\"  />";
                }
            }
        }

        /// <summary>
        /// Returns an open reader; every caller must Close and Dispose it.
        /// </summary>
        public static SqlDataReader GetFlag(string strHospitalID)
        {
            string sqlFlag="select pvalue from G_B_flow_parameter where pname='区域医疗中心使用模式' and PDisableFlag=0 and HospitalID='"+SqlEscape(strHospitalID)+"'";
            return DAL.CBase.ExecuteReader(sqlFlag);
        }

        /// <summary>
        /// Every caller passes null for both arrays, so the defaults are always used. The OperDate
        /// column is the latest Card_Operate_Info entry with CardOperate '0' for the same card and
        /// hospital. The Native, Nation and Occupation names come from lookup subqueries, and
        /// CardFlagName maps flags 0 to 3 through CASE.
        /// </summary>
        private string Get_SQL(string[] arrTable,string[] arrContent,ArrayList AL)
        {
            if(arrTable == null)
            {
                arrTable = new string[]{"Card_Master_Info","Pat_Master_Info","Pat_Extension_Info"};
            }
            if(arrContent == null)
            {
                arrContent = new string[]{
                                          "Card_Master_Info.CardNo",
                                          "CardFlag",
                                          "case CardFlag when 0 then '在用' when 1 then '挂起' when 2 then '注销' when 3 then '报废' end as CardFlagName",
                                          "OperDate=(select max(OperDate) from Card_Operate_Info c where c.CardNo=Card_Master_Info.CardNo and c.CardOperate='0' and c.HospitalID=Card_Master_Info.HospitalID)",
                                          "Pat_Master_Info.patientid",
                                          "Name",
                                          "Sex",
                                          "Birthday",
                                          "Native",
                                          "NativeName=(select AreaName from G_S_Area where AreaCode=Native)",
                                          "Nation",
                                          "NationName=(select NationName from G_S_Nation where NationCode=Nation)",
                                          "Marriage",
                                          "Occupation",
                                          "OccupationName=(select OccupationName from G_S_Occupation where Occupation=OccupationCode)",
                                          "organization",
                                          "CardType",
                                          "tempRowNumber"};
            }
            return BLL.DBSelect.GetSqlByCondition(arrTable,arrContent,AL);
        }
        /// <summary>
        /// para is pipe-separated: p[0] card number, p[1] operation code, p[2] patient id, p[3]
        /// cost, p[4] date, p[5] memo, p[6] new card number and p[7] card type. At least six parts
        /// are needed, and eight for code 4. The method returns "" when the session lacks
        /// HospitalID or WorkerID.
        /// </summary>
        [AjaxPro.AjaxMethod]
        public string setState(string para)
        {
            if(Session["HospitalID"] != null)
            {
                strHospitalID = Session["HospitalID"].ToString();
            }
            else
            {
                return "";
            }
            string workerID = "";
            if(Session["WorkerID"] != null)
            {
                workerID = Session["WorkerID"].ToString();
            }
            else
            {
                return "";
            }
            string[] p = para.Split('|');
            System.Collections.Hashtable hash = new System.Collections.Hashtable();

            // Code 4 (replacement) sets CardFlag 2 and code 5 sets CardFlag 0; any other code is
            // written as the flag itself, so code 3 gives CardFlag 3.
            if(p[1] == "4")
            {
                hash.Add("CardFlag","2");
            }
            else if(p[1] == "5")
            {
                hash.Add("CardFlag","0");
            }
            else
            {
                hash.Add("CardFlag",p[1]);
            }
            ArrayList al = new System.Collections.ArrayList();
            al.Add("CardNo='" + SqlEscape(p[0]) + "'");
            al.Add("HospitalID='" + SqlEscape(strHospitalID) + "'");
            
            // The variable is declared first because all statements are joined into one batch, and
            // the replacement branch assigns @rows later in it.
            string sql = "declare @rows int " + BLL.BLL.getUpdateSQL("Card_Master_Info",hash,al);
            hash.Clear();
            hash.Add("CardNo",p[0]);
            hash.Add("PatientID",p[2]);
            if(p[1] == "4")
            {
                // Replacement is logged as CardOperate 3; every other code is logged as given,
                // including 5.
                hash.Add("CardOperate","3");
            }
            else
            {
                hash.Add("CardOperate",p[1]);
            }
            if(p[5].Trim() != "")
            {
                hash.Add("OperMemo",p[5]);
            }
            if(p[4].Trim() != "")
            {
                // A given date is combined with the current time of day. Without one,
                // DateTime.Now.ToString() uses the server culture's format.
                hash.Add("OperDate",p[4]+" "+DateTime.Now.TimeOfDay.ToString(@"hh\:mm\:ss\.fff"));
            }
            else
            {
                hash.Add("OperDate",System.DateTime.Now.ToString());
            }
            hash.Add("Operator",workerID);
            if(p[3].Trim() != "")
            {
                hash.Add("Cost",p[3]);
            }
            hash.Add("HospitalID",strHospitalID);
            sql = sql + ";" + BLL.BLL.getInsertSQL("Card_Operate_Info",hash);
            if(p[1] == "4")
            {
                hash.Clear();
                // Returning here skips the whole batch, so the old card is not updated either.
                if(p[6].Trim() == "")
                {
                    return "";
                }
                hash.Add("CardNo",p[6]);
                // An existing record for the new card number is deleted only when exactly one
                // exists with cardflag 2, which lets a cancelled number be issued again. Any other
                // existing record is kept and the insert that follows can fail on a duplicate key.
                sql=sql+" select @rows=count(*) from card_master_Info where hospitalID='"+SqlEscape(strHospitalID)
                +"' and cardNo='"+SqlEscape(p[6])+"' and cardflag=2 "
                +" if @rows=1 begin delete from card_master_Info "
                +"  where hospitalID='"+SqlEscape(strHospitalID)+"' and cardNo='"+SqlEscape(p[6])+"' end ";
                
                hash.Add("PatientID",p[2]);
                hash.Add("CardFlag","0");
                hash.Add("BlacklistFlag","0");
                hash.Add("LastUseDate",System.DateTime.Now.ToString());
                hash.Add("ActiveFlag","0");
                hash.Add("UsageFlag","0");
                // The memo records the original card number next to the operator's text.
                hash.Add("Memo",p[5]+"（原卡号："+p[0]+"）");
                hash.Add("CardType",p[7]);
                hash.Add("HospitalID",strHospitalID);

                sql = sql + BLL.BLL.getInsertSQL("Card_Master_Info",hash);
                hash.Clear();
                // A second log row records the new card with CardOperate 0, the operation that the
                // OperDate column in the list query looks up.
                hash.Add("CardNo",p[6]);
                hash.Add("PatientID",p[2]);
                hash.Add("CardOperate","0");
                hash.Add("OperMemo",p[5]);
                hash.Add("OperDate",System.DateTime.Now.ToString());
                hash.Add("Operator",workerID);
                hash.Add("Cost",p[3]);
                hash.Add("HospitalID",strHospitalID);
                sql = sql + BLL.BLL.getInsertSQL("Card_Operate_Info",hash);
            }
            try
            {
                // A positive count returns "4" for a replacement and "1" for any other operation;
                // zero returns "".
                if(BLL.BLL.ExecuteNonQuery(sql)>0)
                {
                    if(p[1] == "4")
                        return "4";
                    else
                        return "1"; 
                }
                else
                {
                    return "";
                }
            }
            catch (Exception e)
            {
                // The exception is not rethrown. A message containing the duplicate-key text
                // returns "Err1", and any other failure returns "Err2".
                if(e.Message.ToString().IndexOf("插入重复键")>-1)
                {
                    return "Err1";
                }
                else
                {
                    return "Err2";
                }
            }

        }
    }
}
