<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="card_list.aspx.cs" Inherits="Web.CardManagement.CardList" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
    <meta http-equiv="Content-Type" content="text/html; charset=utf-8" />
    <title>卡列表</title>
    <script type="text/javascript">
        function el(id) { return document.getElementById(id); }
        function text(cell) { return cell.innerText.trim(); }
        // A row's button: its name is the operation (1 suspend, 2 cancel, 3 scrap, 4 replace, 5 reactivate).
        // para: CardNo|operation|PatientID|fee|date|memo|new card number|card type
        function operate() {
            var button = window.event.target || window.event.srcElement;
            var row = button.closest("tr");
            var replace = button.name == "4";
            if (replace && el("txt_newCardNo").value == "") { alert("请输入新卡号"); return; }
            var para = [text(row.cells[4]), button.name, text(row.cells[9]), el("txt_fee").value, el("txt_date").value,
                el("txt_description").value, replace ? el("txt_newCardNo").value : "", text(row.cells[6])].join("|");
            var res = Web.CardManagement.CardList.setState(para);
            if (res.value == "Err1") alert("新卡号已经在使用");
            else if (res.value == "1" || res.value == "4") el("btn_search").click();
            else alert("操作失败");
        }
        function OpenCardList() {
            var row = (window.event.target || window.event.srcElement).closest("tr");
            window.open("CardListByPatID.aspx?PatID=" + encodeURIComponent(text(row.cells[9])), "cards", "width=900,height=500");
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        新卡号 <asp:TextBox ID="txt_newCardNo" runat="server" />
        费用 <asp:TextBox ID="txt_fee" runat="server" Text="0" />
        说明 <asp:TextBox ID="txt_description" runat="server" />
        日期 <asp:TextBox ID="txt_date" runat="server" />
        <asp:UpdatePanel ID="UpdatePanel1" runat="server"><ContentTemplate>
        <input id="h_value" type="hidden" runat="server" />
        <asp:Button ID="btn_search" runat="server" Text="查询" OnClick="btn_search_click" style="display:none" />
        <yyc:SmartGridView ID="sgv1" runat="server" DataSourceID="objSrcGridView" AutoGenerateColumns="false"
            AllowSorting="true" AllowPaging="true" PageSize="10"
            OnSorting="sgv1_Sorting" OnSorted="sgv_Sorted" OnPageIndexChanging="sgv1_PageIndexChanging" OnRowDataBound="sgv1_RowDataBound">
            <Columns>
                <asp:TemplateField />
                <asp:TemplateField />
                <asp:TemplateField />
                <asp:TemplateField />
                <asp:BoundField DataField="CardNo" HeaderText="卡号" SortExpression="CardNo" />
                <asp:BoundField DataField="CardFlagName" HeaderText="状态" />
                <asp:BoundField DataField="CardType" HeaderText="卡类型" SortExpression="CardType" />
                <asp:BoundField DataField="OperDate" HeaderText="发卡日期" />
                <asp:BoundField DataField="Sex" HeaderText="性别" SortExpression="Sex" />
                <asp:BoundField DataField="patientid" HeaderText="病人ID" SortExpression="PatientID" />
                <asp:BoundField DataField="Name" HeaderText="姓名" SortExpression="Name" />
                <asp:BoundField DataField="Birthday" HeaderText="出生日期" SortExpression="Birthday" />
                <asp:BoundField DataField="NativeName" HeaderText="籍贯" />
                <asp:BoundField DataField="NationName" HeaderText="民族" />
                <asp:BoundField DataField="OccupationName" HeaderText="职业" />
                <asp:BoundField DataField="organization" HeaderText="单位" />
            </Columns>
        </yyc:SmartGridView>
        </ContentTemplate></asp:UpdatePanel>
        <asp:ObjectDataSource ID="objSrcGridView" runat="server" TypeName="BLL.DBSelect" SelectMethod="GetOnePageData" />
    </form>
</body>
</html>
