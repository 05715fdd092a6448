<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="Card._Default" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>病人卡</title>
</head>
<body>
    <form id="form1" runat="server">
        <h1>病人卡</h1>
    </form>
</body>
</html>
