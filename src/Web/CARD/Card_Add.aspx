<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Card_Add.aspx.cs" Inherits="Web.CARD.Card_Add" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
    <meta http-equiv="Content-Type" content="text/html; charset=utf-8" />
    <title>病人发卡</title>
    <script type="text/javascript">
        // The search fields open the patient list; the patient chosen there is read back here.
        function searchPatient() {
            var para = [val("Txt_PatientID"), val("Txt_Name"), val("DDL_Sex"), val("Txt_age"), val("Txt_ageNo")].join("|");
            window.open("Card_PatList.aspx?para=" + encodeURIComponent(para), "patients", "width=800,height=500");
        }
        function choosePatient(patientID) {
            document.getElementById("Txt_PatientID").value = patientID;
            var res = Web.CARD.Card_Add.Get_PatientInfo(val("Hidden_HospitalID"), patientID);
            if (res.error || !res.value || res.value.Rows.length == 0) { alert("没有这个病人"); return; }
            var row = res.value.Rows[0];
            var fields = {
                "Txt_Name": "Name",
                "Txt_EnName": "enName",
                "Txt_InPNo": "InpNo",
                "Txt_OutPNo": "OutpNo",
                "Txt_Birthday": "Birthday",
                "Txt_CertificateNo": "CertificateNo",
                "Txt_PhoneticCode": "PhoneticCode",
                "Txt_WangCode": "WangCode",
                "Txt_Imp_person": "VIPGrade",
                "Txt_Organization": "Organization",
                "Txt_Address": "Address",
                "Txt_ZipCode": "ZipCode",
                "Txt_BusinessPhone": "BusinessPhone",
                "Txt_Fax": "Fax",
                "Txt_Email": "EMail",
                "Txt_MobilePhone": "MobilePhone",
                "Txt_HomePhone": "HomePhone",
                "Txt_LinkMan": "LinkMan",
                "Txt_LmPhone": "LMPhone",
                "Txt_LmAddress": "LMAddress",
                "Txt_LmZipCode": "LMZipCode",
                "Txt_LmFax": "LMFax",
                "Txt_GeneticDisease": "GeneticDisease",
                "Txt_Allergic": "Allergic"
            };
            for (var id in fields) document.getElementById(id).value = row[fields[id]] || "";
            document.getElementById("DDL_Sex").value = row["Sex"] || "-1";
        }
        function val(id) { return document.getElementById(id).value; }
    </script>
</head>
<body>
    <form id="Form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <asp:HiddenField ID="Hidden_HospitalID" runat="server" />
        <uc:TitleTool ID="TitleTool1" runat="server" />
        <table>
            <tr><td>病人ID</td><td><asp:TextBox ID="Txt_PatientID" runat="server" onchange="choosePatient(this.value)" /></td></tr>
            <tr><td>姓名</td><td><asp:TextBox ID="Txt_Name" runat="server" /></td></tr>
            <tr><td>性别</td><td><asp:DropDownList ID="DDL_Sex" runat="server">
                <asp:ListItem Value="-1" Text="全部" /><asp:ListItem Value="男" Text="男" /><asp:ListItem Value="女" Text="女" />
            </asp:DropDownList></td></tr>
            <tr><td>年龄</td><td><input id="Txt_age" type="text" runat="server" /> ± <input id="Txt_ageNo" type="text" runat="server" />
                <input type="button" value="查找" onclick="searchPatient()" /></td></tr>
            <tr><td>卡号</td><td><input id="Txt_CardNo" type="text" runat="server" /></td></tr>
            <tr><td>卡类型</td><td><asp:DropDownList ID="DDL_CardType" runat="server" /></td></tr>
            <tr><td>卡费</td><td><input id="Txt_cardFee" type="text" runat="server" /></td></tr>
            <tr><td>发卡日期</td><td><asp:TextBox ID="Txt_OperDate" runat="server" /></td></tr>
            <tr><td>英文名</td><td><asp:TextBox ID="Txt_EnName" runat="server" /></td></tr>
            <tr><td>住院号</td><td><asp:TextBox ID="Txt_InPNo" runat="server" /></td></tr>
            <tr><td>门诊号</td><td><asp:TextBox ID="Txt_OutPNo" runat="server" /></td></tr>
            <tr><td>出生日期</td><td><asp:TextBox ID="Txt_Birthday" runat="server" /></td></tr>
            <tr><td>证件号</td><td><asp:TextBox ID="Txt_CertificateNo" runat="server" /></td></tr>
            <tr><td>拼音码</td><td><asp:TextBox ID="Txt_PhoneticCode" runat="server" /></td></tr>
            <tr><td>五笔码</td><td><asp:TextBox ID="Txt_WangCode" runat="server" /></td></tr>
            <tr><td>VIP等级</td><td><asp:TextBox ID="Txt_Imp_person" runat="server" /></td></tr>
            <tr><td>单位</td><td><asp:TextBox ID="Txt_Organization" runat="server" /></td></tr>
            <tr><td>地址</td><td><asp:TextBox ID="Txt_Address" runat="server" /></td></tr>
            <tr><td>邮编</td><td><asp:TextBox ID="Txt_ZipCode" runat="server" /></td></tr>
            <tr><td>工作电话</td><td><asp:TextBox ID="Txt_BusinessPhone" runat="server" /></td></tr>
            <tr><td>传真</td><td><asp:TextBox ID="Txt_Fax" runat="server" /></td></tr>
            <tr><td>E-mail</td><td><asp:TextBox ID="Txt_Email" runat="server" /></td></tr>
            <tr><td>手机</td><td><asp:TextBox ID="Txt_MobilePhone" runat="server" /></td></tr>
            <tr><td>住宅电话</td><td><asp:TextBox ID="Txt_HomePhone" runat="server" /></td></tr>
            <tr><td>联系人</td><td><asp:TextBox ID="Txt_LinkMan" runat="server" /></td></tr>
            <tr><td>联系人电话</td><td><asp:TextBox ID="Txt_LmPhone" runat="server" /></td></tr>
            <tr><td>联系人地址</td><td><asp:TextBox ID="Txt_LmAddress" runat="server" /></td></tr>
            <tr><td>联系人邮编</td><td><asp:TextBox ID="Txt_LmZipCode" runat="server" /></td></tr>
            <tr><td>联系人传真</td><td><asp:TextBox ID="Txt_LmFax" runat="server" /></td></tr>
            <tr><td>时间</td><td><asp:TextBox ID="Txt_DateTime" runat="server" /></td></tr>
            <tr><td>密码</td><td><asp:TextBox ID="Txt_Password" runat="server" /></td></tr>
            <tr><td>遗传病史</td><td><asp:TextBox ID="Txt_GeneticDisease" runat="server" /></td></tr>
            <tr><td>过敏史</td><td><asp:TextBox ID="Txt_Allergic" runat="server" /></td></tr>
            <tr><td>国籍</td><td><asp:DropDownList ID="DDL_Country" runat="server" /></td></tr>
            <tr><td>籍贯</td><td><asp:DropDownList ID="DDL_Native" runat="server" /></td></tr>
            <tr><td>民族</td><td><asp:DropDownList ID="DDL_Nation" runat="server" /></td></tr>
            <tr><td>血型</td><td><asp:DropDownList ID="DDL_BloodType" runat="server" /></td></tr>
            <tr><td>婚姻</td><td><asp:DropDownList ID="DDL_Marriage" runat="server" /></td></tr>
            <tr><td>职业</td><td><asp:DropDownList ID="DDL_Occupation" runat="server" /></td></tr>
            <tr><td>证件类型</td><td><asp:DropDownList ID="DDL_CertificateClass" runat="server" /></td></tr>
            <tr><td>费用类型</td><td><asp:DropDownList ID="DDL_FeeType" runat="server" /></td></tr>
            <tr><td>联系人关系</td><td><asp:DropDownList ID="DDL_LmRelationShip" runat="server" /></td></tr>
            <tr><td>医院大会员</td><td><asp:CheckBox ID="Cbx_ActiveServiceFlag" runat="server" /></td></tr>
        </table>
    </form>
</body>
</html>
