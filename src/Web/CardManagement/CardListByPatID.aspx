<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="CardListByPatID.aspx.cs" Inherits="Web.CardManagement.CardListByPatID" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta http-equiv="Content-Type" content="text/html; charset=utf-8" />
    <title>病人卡列表</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        病人ID <asp:TextBox ID="txt_patID" runat="server" ReadOnly="true" />
        门诊号 <asp:TextBox ID="txt_outpNo" runat="server" ReadOnly="true" />
        住院号 <asp:TextBox ID="txt_inpNo" runat="server" ReadOnly="true" />
        姓名 <asp:TextBox ID="txt_name" runat="server" ReadOnly="true" />
        性别 <asp:TextBox ID="txt_sex" runat="server" ReadOnly="true" />
        年龄 <asp:TextBox ID="txt_age" runat="server" ReadOnly="true" />
        <asp:UpdatePanel ID="UpdatePanel1" runat="server"><ContentTemplate>
        <yyc:SmartGridView ID="sgv1" runat="server" DataSourceID="objSrcGridView" AutoGenerateColumns="false"
            AllowSorting="true" AllowPaging="true" PageSize="10" OnRowCommand="sgv1_RowCommand"
            OnSorting="sgv1_Sorting" OnSorted="sgv_Sorted" OnPageIndexChanging="sgv1_PageIndexChanging">
            <Columns>
                <asp:BoundField DataField="cardno" HeaderText="卡号" />
                <asp:BoundField DataField="CardFlagName" HeaderText="状态" />
                <asp:BoundField DataField="creatDate" HeaderText="发卡日期" />
                <asp:BoundField DataField="BlacklistFlagName" HeaderText="黑名单" />
                <asp:BoundField DataField="LastUseDate" HeaderText="最后使用" SortExpression="LastUseDate" />
                <asp:BoundField DataField="ActiveFlagName" HeaderText="可用" />
                <asp:BoundField DataField="Memo" HeaderText="备注" SortExpression="Memo" />
                <asp:BoundField DataField="CardType" HeaderText="卡类型" />
                <asp:BoundField DataField="CardOperateName" HeaderText="最后操作" />
                <asp:BoundField DataField="OperMemo" HeaderText="操作说明" SortExpression="OperMemo" />
                <asp:BoundField DataField="OperDate" HeaderText="操作时间" SortExpression="OperDate" />
                <asp:BoundField DataField="Operator" HeaderText="操作员" />
                <asp:BoundField DataField="Cost" HeaderText="费用" />
            </Columns>
        </yyc:SmartGridView>
        </ContentTemplate></asp:UpdatePanel>
        <asp:ObjectDataSource ID="objSrcGridView" runat="server" TypeName="BLL.DBSelect" SelectMethod="GetOnePageData" />
    </form>
</body>
</html>
