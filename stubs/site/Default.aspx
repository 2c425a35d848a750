<%@ Page Language="C#" Inherits="Welririx.UI.Web.Controls.Page" %>
<%-- Stand-in shell of the framework: the home of a signed-in user, else the applet named by ?applet=
     (the sign-in applet by default), started with the InitView overload that the arg values pick. --%>
<script runat="server">
AccessControl.IAccessUser user;
string instance;

void Page_Load(object sender, EventArgs e)
{
	instance = Request.Form["instance"];
	user = Session[SessionConstants.CurrentUser] as AccessControl.IAccessUser;
	if (IsPostBack || (user != null && Request["applet"] == null))
		return;
	int number;
	var args = (Request.QueryString.GetValues("arg") ?? new string[0])
		.Select(a => a == "true" || a == "false" ? bool.Parse(a) : int.TryParse(a, out number) ? number : (object)a).ToArray();
	var applet = VisualApplet.Create(Request["applet"] ?? "Welririx.Login.LoginApplet", this);
	instance = applet.Context.InstanceId;
	applet.StartView(args);
}
</script>
<!DOCTYPE html>
<html>
<head><title>Home</title></head>
<body>
<form runat="server">
<% if (user != null) { %><p>Signed in as <%: user.UserName %> on <%: ((IReadOnlyComponent)user).GetProvider().Name %></p><% } %>
<input type="hidden" name="instance" value="<%: instance %>" />
</form>
</body>
</html>
