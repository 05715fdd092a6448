<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="TitleTool.ascx.cs" Inherits="Web.UserCtrl.TitleTool" %>
<div class="title"><asp:Literal ID="litTitle" runat="server" /></div>
