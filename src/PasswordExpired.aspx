<%@ Page Language="C#" AutoEventWireup="false" Inherits="Welririx.Login.PasswordExpired" %>
<!DOCTYPE html>
<html>
<head><title>Password Expired</title></head>
<body>
<form runat="server">
  <p>Your password has expired. Enter a new one.</p>
  <div>New password <w:EditBox ID="ebNew1" TextMode="Password" runat="server" /></div>
  <div>Again <w:EditBox ID="ebNew2" TextMode="Password" runat="server" /></div>
  <w:Button ID="btnOk" CommandName="OnOk" Text="OK" runat="server" />
</form>
</body>
</html>
