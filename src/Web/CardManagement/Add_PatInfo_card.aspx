<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Add_PatInfo_card.aspx.cs" Inherits="Web.CardManagement.Add_PatInfoCard" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
    <meta http-equiv="Content-Type" content="text/html; charset=utf-8" />
    <title>病人发卡</title>
    <script type="text/javascript">
        var page = function () { return Web.CardManagement.Add_PatInfoCard; };
        function el(id) { return document.getElementById(id); }
        // The fee of the card type chosen.
        function getFee() {
            var res = page().GetCardFee(el("ddl_cardType").value);
            el("txt_cardFee").value = res.value == "error" ? "" : res.value;
        }
        // A card number already known is issued again (its row is updated); a new one is added.
        function checkCard() {
            var cardNo = el("txt_cardNo").value;
            if (cardNo == "") return;
            var flag = page().CardFlag(cardNo, el("hid_HospitalID").value).value;
            if (flag == "0" || flag == "1") { alert("此卡正在使用"); el("txt_cardNo").value = ""; return; }
            el("hid_IsExistCardInfo").value = flag == "9" ? "" : "1";
        }
        // A known patient is read in; a typed ID is kept for a new one.
        function checkPatient() {
            var patientID = el("txt_patID").value;
            el("Hidden_PatientIDType").value = "1";
            if (!page().Check_PatientID_In_Pat_Master_Info(patientID).value) return;
            var table = page().GetPatient_Info(patientID, el("hid_HospitalID").value).value;
            if (!table || table.Rows.length == 0) return;
            var row = table.Rows[0];
            var fields = {
                "txt_Name": "Name",
                "txt_EnName": "enName",
                "txt_OutPNo": "OutpNo",
                "txt_InPNo": "InpNo",
                "txt_Birthday": "Birthday",
                "txtNative": "Native",
                "txt_CertificateNo": "CertificateNo",
                "txt_PhoneticCode": "PhoneticCode",
                "txt_WangCode": "WangCode",
                "txt_Imp_person": "VIPGrade",
                "Drp_sex": "Sex",
                "Drp_Country": "Country",
                "Drp_Nation": "Nation",
                "Drp_BloodType": "BloodType",
                "Drp_Marriage": "Marriage",
                "Drp_Occupation": "Occupation",
                "Drp_CertificateClass": "CertificateClass",
                "Drp_FeeType": "FeeType",
                "txt_Organization": "Organization",
                "txt_Address": "Address",
                "txt_ZipCode": "ZipCode",
                "txt_BusinessPhone": "BusinessPhone",
                "txt_Fax": "Fax",
                "txt_Email": "EMail",
                "txt_MobilePhone": "MobilePhone",
                "txt_HomePhone": "HomePhone",
                "txt_LinkMan": "LinkMan",
                "Drp_LmRelationShip": "LMRelation",
                "txt_LmAddress": "LMAddress",
                "txt_LmZipCode": "LMZipCode",
                "txt_LmPhone": "LMPhone",
                "txt_LmFax": "LMFax",
                "Drp_ActiveServiceFlag": "ActiveServiceFlag",
                "Drp_InsuranceType": "InsuranceType",
                "txt_InsuranceID": "InsuranceID",
                "txt_Password": "Password",
                "txt_GeneticDisease": "GeneticDisease",
                "txt_Allergic": "Allergic"
            };
            for (var id in fields) if (row[fields[id]] != null) el(id).value = row[fields[id]];
            copyNative();
            el("patIsExit").value = "1";
        }
        function copyNative() { el("hidNativeCode").value = el("txtNative").value; }
        function insuranceChanged() {
            var feeType = page().InsuranceTypeSelectedFeeType(el("Drp_InsuranceType").value).value;
            if (feeType) el("Drp_FeeType").value = feeType;
        }
        // A card with a fee is issued only by an operator with the charging right.
        function beforeSave() {
            if (el("txt_Name").value == "" || el("txt_Birthday").value == "" || el("txt_cardNo").value == "") { alert("请填写卡号、姓名和出生日期"); return false; }
            if (parseFloat(el("txt_cardFee").value || "0") > 0 && page().GetRights_Flag().value == "0") { alert("您没有收费权限"); return false; }
            return true;
        }
        // After a save the form is cleared for the next patient.
        function resetText() {
            var inputs = document.querySelectorAll("input[type=text]");
            for (var i = 0; i < inputs.length; i++) if (inputs[i].id != "txt_OperDate" && inputs[i].id != "txt_DateTime") inputs[i].value = "";
            el("txt_Imp_person").value = "0";
            el("hid_IsExistCardInfo").value = "";
            el("patIsExit").value = "";
            el("Hidden_PatientIDType").value = "";
            el("txt_patID").value = page().MaxPatientID(el("hid_HospitalID").value).value;
        }
    </script>
</head>
<body>
    <form id="mainForm" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <uc:TitleTool ID="TitleTool1" runat="server" />
        <asp:HiddenField ID="Hidden_ParamValue" runat="server" />
        <asp:HiddenField ID="Hidden_Year" runat="server" />
        <asp:HiddenField ID="Hidden_PatientIDType" runat="server" />
        <input id="patIsExit" type="hidden" runat="server" />
        <table>
            <tr><td>卡号</td><td><input id="txt_cardNo" type="text" runat="server" onchange="checkCard()" /></td></tr>
            <tr><td>病人ID</td><td><asp:TextBox ID="txt_patID" runat="server" onchange="checkPatient()" /></td></tr>
            <tr><td>姓名</td><td><asp:TextBox ID="txt_Name" runat="server" /></td></tr>
            <tr><td>性别</td><td><asp:DropDownList ID="Drp_sex" runat="server"><asp:ListItem Value="男" Text="男" /><asp:ListItem Value="女" Text="女" /></asp:DropDownList></td></tr>
            <tr><td>年龄</td><td><input id="txt_age" type="text" runat="server" /> ± <input id="txt_ageNo" type="text" runat="server" /></td></tr>
            <tr><td>卡类型</td><td><asp:DropDownList ID="ddl_cardType" runat="server" /></td></tr>
            <tr><td>卡费</td><td><input id="txt_cardFee" type="text" runat="server" /></td></tr>
            <tr><td>国籍</td><td><asp:DropDownList ID="Drp_Country" runat="server" /></td></tr>
            <tr><td>发卡</td><td><asp:CheckBox ID="Chk_Card" runat="server" Checked="true" /></td></tr>
            <tr><td>籍贯</td><td><asp:DropDownList ID="Drp_Native" runat="server" /><asp:HiddenField ID="hidNativeCode" runat="server" /></td></tr>
            <tr><td>民族</td><td><asp:DropDownList ID="Drp_Nation" runat="server" /></td></tr>
            <tr><td>血型</td><td><asp:DropDownList ID="Drp_BloodType" runat="server"><asp:ListItem Value="" Text="未知" /><asp:ListItem Value="A" /><asp:ListItem Value="B" /><asp:ListItem Value="AB" /><asp:ListItem Value="O" /></asp:DropDownList></td></tr>
            <tr><td>婚姻</td><td><asp:DropDownList ID="Drp_Marriage" runat="server"><asp:ListItem Value="未婚" /><asp:ListItem Value="已婚" /></asp:DropDownList></td></tr>
            <tr><td>职业</td><td><asp:DropDownList ID="Drp_Occupation" runat="server" /></td></tr>
            <tr><td>证件类型</td><td><asp:DropDownList ID="Drp_CertificateClass" runat="server" /></td></tr>
            <tr><td>费用类型</td><td><asp:DropDownList ID="Drp_FeeType" runat="server" /></td></tr>
            <tr><td>发卡日期</td><td><asp:TextBox ID="txt_OperDate" runat="server" /></td></tr>
            <tr><td>英文名</td><td><asp:TextBox ID="txt_EnName" runat="server" /></td></tr>
            <tr><td>门诊号</td><td><asp:TextBox ID="txt_OutPNo" runat="server" /></td></tr>
            <tr><td>住院号</td><td><asp:TextBox ID="txt_InPNo" runat="server" /></td></tr>
            <tr><td>出生日期</td><td><asp:TextBox ID="txt_Birthday" runat="server" /></td></tr>
            <tr><td>籍贯代码</td><td><asp:TextBox ID="txtNative" runat="server" onchange="copyNative()" /></td></tr>
            <tr><td>证件号</td><td><asp:TextBox ID="txt_CertificateNo" runat="server" /></td></tr>
            <tr><td>拼音码</td><td><asp:TextBox ID="txt_PhoneticCode" runat="server" /></td></tr>
            <tr><td>五笔码</td><td><asp:TextBox ID="txt_WangCode" runat="server" /></td></tr>
            <tr><td>VIP等级</td><td><asp:TextBox ID="txt_Imp_person" runat="server" Text="0" /></td></tr>
        </table>
        <asp:Panel ID="Pan_Visible_Hide" runat="server">
        <table>
            <tr><td>联系人关系</td><td><asp:DropDownList ID="Drp_LmRelationShip" runat="server" /></td></tr>
            <tr><td>医院大会员</td><td><asp:DropDownList ID="Drp_ActiveServiceFlag" runat="server"><asp:ListItem Value="0" Text="否" /><asp:ListItem Value="1" Text="是" /></asp:DropDownList></td></tr>
            <tr><td>保险类别</td><td><asp:DropDownList ID="Drp_InsuranceType" runat="server" onchange="insuranceChanged()" /></td></tr>
            <tr><td>单位</td><td><asp:TextBox ID="txt_Organization" runat="server" /></td></tr>
            <tr><td>地址</td><td><asp:TextBox ID="txt_Address" runat="server" /></td></tr>
            <tr><td>邮编</td><td><asp:TextBox ID="txt_ZipCode" runat="server" /></td></tr>
            <tr><td>工作电话</td><td><asp:TextBox ID="txt_BusinessPhone" runat="server" /></td></tr>
            <tr><td>传真</td><td><asp:TextBox ID="txt_Fax" runat="server" /></td></tr>
            <tr><td>E-mail</td><td><asp:TextBox ID="txt_Email" runat="server" /></td></tr>
            <tr><td>手机</td><td><asp:TextBox ID="txt_MobilePhone" runat="server" /></td></tr>
            <tr><td>住宅电话</td><td><asp:TextBox ID="txt_HomePhone" runat="server" /></td></tr>
            <tr><td>联系人</td><td><asp:TextBox ID="txt_LinkMan" runat="server" /></td></tr>
            <tr><td>联系人地址</td><td><asp:TextBox ID="txt_LmAddress" runat="server" /></td></tr>
            <tr><td>联系人邮编</td><td><asp:TextBox ID="txt_LmZipCode" runat="server" /></td></tr>
            <tr><td>联系人电话</td><td><asp:TextBox ID="txt_LmPhone" runat="server" /></td></tr>
            <tr><td>联系人传真</td><td><asp:TextBox ID="txt_LmFax" runat="server" /></td></tr>
            <tr><td>保险号</td><td><asp:TextBox ID="txt_InsuranceID" runat="server" /></td></tr>
            <tr><td>密码</td><td><asp:TextBox ID="txt_Password" runat="server" /></td></tr>
            <tr><td>操作时间</td><td><asp:TextBox ID="txt_DateTime" runat="server" /></td></tr>
            <tr><td>遗传病史</td><td><asp:TextBox ID="txt_GeneticDisease" runat="server" /></td></tr>
            <tr><td>过敏史</td><td><asp:TextBox ID="txt_Allergic" runat="server" /></td></tr>
        </table>
        </asp:Panel>
        <asp:LinkButton ID="LbtnSave" runat="server" Text="保存" OnClientClick="return beforeSave();" OnClick="LbtnSave_Click" />
        <asp:LinkButton ID="LbtnReset" runat="server" Text="重置" OnClientClick="resetText(); return false;" />
        <asp:HiddenField ID="hidUpdate" runat="server" />
        <asp:HiddenField ID="hidReadOnlyPatientID" runat="server" />
        <asp:HiddenField ID="hidadd" runat="server" />
        <asp:HiddenField ID="hid_HospitalID" runat="server" />
        <asp:HiddenField ID="hid_PatID" runat="server" />
        <asp:HiddenField ID="hid_CardNo" runat="server" />
        <asp:HiddenField ID="hid_IsExistCardInfo" runat="server" />
        <asp:HiddenField ID="h_EntrFlag" runat="server" />
        <asp:Label ID="Label1" runat="server" />
    </form>
</body>
</html>
