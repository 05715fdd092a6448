<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="Card._Default" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta http-equiv="Content-Type" content="text/html; charset=utf-8" />
    <title>病人卡</title>
</head>
<body>
    <form id="form1" runat="server">
        <h1>病人卡</h1>
    </form>
</body>
</html>
