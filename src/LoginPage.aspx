<%@ Page Language="C#" AutoEventWireup="false" Inherits="Welririx.Login.LoginPage" %>
<!DOCTYPE html>
<html>
<head><title>Sign in</title></head>
<body>
<form runat="server">
  <p><w:Label ID="lblSecurityMsg" runat="server" /></p>
  <div id="server">Database <select ID="serverName" field="LoginDatabaseField" runat="server"></select></div>
  <div>User <input ID="userId" type="text" field="LoginNameField" runat="server" /></div>
  <div>Password <input ID="password" type="password" field="PasswordField" runat="server" /></div>
  <w:Button ID="btnAttemptLogin" CommandName="AttemptLogin" Text="Sign in" runat="server" />
</form>
</body>
</html>
