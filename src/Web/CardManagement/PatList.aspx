<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="PatList.aspx.cs" Inherits="Web.CardManagement.PatList" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
    <meta http-equiv="Content-Type" content="text/html; charset=utf-8" />
    <title>病人列表</title>
    <script type="text/javascript">
        // Double click on a row: hands the patient ID (the cell given) to the page that opened
        // this list, then closes it.
        function choice(cell) {
            var row = (window.event.target || window.event.srcElement).closest("tr");
            var patientID = row.cells[cell || 0].innerText.trim();
            if (window.opener && window.opener.choosePatient) {
                window.opener.choosePatient(patientID);
                window.close();
            }
            return patientID;
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <asp:UpdatePanel ID="UpdatePanel2" runat="server"><ContentTemplate>
        <yyc:SmartGridView ID="sgv1" runat="server" DataSourceID="objSrcGridView" AutoGenerateColumns="false"
            AllowSorting="true" AllowPaging="true" PageSize="10"
            OnSorting="sgv1_Sorting" OnSorted="sgv_Sorted" OnPageIndexChanging="sgv1_PageIndexChanging" OnRowDataBound="sgv1_RowDataBound">
            <Columns>
                <asp:BoundField DataField="PatientID" HeaderText="病人ID" SortExpression="PatientID" />
                <asp:BoundField DataField="Name" HeaderText="姓名" SortExpression="Name" />
                <asp:BoundField DataField="Sex" HeaderText="性别" SortExpression="Sex" />
                <asp:BoundField DataField="Birthday" HeaderText="出生日期" SortExpression="Birthday" />
                <asp:BoundField DataField="Native" HeaderText="籍贯" />
                <asp:BoundField DataField="Nation" HeaderText="民族" />
                <asp:BoundField DataField="Marriage" HeaderText="婚姻" />
                <asp:BoundField DataField="Occupation" HeaderText="职业" />
                <asp:BoundField DataField="Country" HeaderText="国籍" />
                <asp:BoundField DataField="organization" HeaderText="单位" />
            </Columns>
        </yyc:SmartGridView>
        </ContentTemplate></asp:UpdatePanel>
        <asp:ObjectDataSource ID="objSrcGridView" runat="server" TypeName="BLL.DBSelect" SelectMethod="GetOnePageData" />
    </form>
</body>
</html>
