<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="CardManage.aspx.cs" Inherits="Web.CardManagement.CardManage" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta http-equiv="Content-Type" content="text/html; charset=utf-8" />
    <title>卡管理</title>
    <script type="text/javascript">
        function el(id) { return document.getElementById(id); }
        function checked(id) { return el(id).checked ? "1" : "0"; }
        // Hands the search to the card list below: PatientID|OutpNo|InpNo|Name|Sex|Birthday|UsageFlag|from|to|in use|suspended|cancelled|scrapped.
        function search() {
            var patientID = el("txt_patID").value;
            if (el("txt_cardNo").value != "") {
                patientID = Web.CardManagement.Add_PatInfoCard.GetPatientID(el("txt_cardNo").value, el("hid_HospitalID").value).value || "-";
            }
            var value = [patientID, el("txt_outNo").value, el("txt_inNo").value, el("txt_name").value, el("Drp_sex").value, "", "",
                el("txt_startTime").value, el("txt_endTime").value, checked("CheckBox1"), checked("CheckBox2"), checked("CheckBox3"), checked("CheckBox4")].join("|");
            var list = el("cardList").contentWindow.document;
            list.getElementById("h_value").value = value;
            list.getElementById("btn_search").click();
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <uc:TitleTool ID="TitleTool1" runat="server" />
        <asp:HiddenField ID="hid_HospitalID" runat="server" />
        <table>
            <tr><td>卡号</td><td><input id="txt_cardNo" type="text" runat="server" /></td>
                <td>病人ID</td><td><asp:TextBox ID="txt_patID" runat="server" /></td>
                <td>门诊号</td><td><asp:TextBox ID="txt_outNo" runat="server" /></td>
                <td>住院号</td><td><asp:TextBox ID="txt_inNo" runat="server" /></td></tr>
            <tr><td>姓名</td><td><asp:TextBox ID="txt_name" runat="server" /></td>
                <td>性别</td><td><asp:DropDownList ID="Drp_sex" runat="server"><asp:ListItem Value="" Text="全部" /><asp:ListItem Value="男" /><asp:ListItem Value="女" /></asp:DropDownList></td>
                <td>年龄</td><td><asp:TextBox ID="txt_age" runat="server" /></td>
                <td>卡类型</td><td><asp:DropDownList ID="ddl_cardType" runat="server" /></td></tr>
            <tr><td>发卡日期</td><td><asp:TextBox ID="txt_startTime" runat="server" /></td>
                <td>至</td><td><asp:TextBox ID="txt_endTime" runat="server" /></td>
                <td colspan="4"><asp:CheckBox ID="CheckBox1" runat="server" Text="在用" Checked="true" />
                    <asp:CheckBox ID="CheckBox2" runat="server" Text="挂起" Checked="true" />
                    <asp:CheckBox ID="CheckBox3" runat="server" Text="注销" />
                    <asp:CheckBox ID="CheckBox4" runat="server" Text="报废" />
                    <input type="button" value="查询" onclick="search()" /></td></tr>
        </table>
        <iframe id="cardList" src="card_list.aspx" style="width:100%;height:500px;border:0"></iframe>
    </form>
</body>
</html>
