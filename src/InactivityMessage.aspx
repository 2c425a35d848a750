<%@ Page Language="C#" AutoEventWireup="false" Inherits="Welririx.Login.InactivityMessage" %>
<!DOCTYPE html>
<html>
<head><title>Inactivity Warning</title></head>
<body>
<form runat="server">
  <p><w:Label ID="lbInactivityMessage" runat="server" /></p>
</form>
</body>
</html>
