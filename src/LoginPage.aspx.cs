/*
 * Login page code-behind that exposes its user-id input, password input, server select, login
 * button and second panel through internal properties. LoginApplet casts the running page to this
 * type. It then uses LoginDatabases, LoginName and Password to fill the database list, set the
 * login name and move focus. Page_Load clears the menu and header flags. OnInit attaches Page_Load
 * before base initialization.
 */
using System;
using Welririx.UI.Web.Controls;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Welririx.Login
{
	/// <summary>
	/// Summary description for LoginPage.
	/// </summary>
	public class LoginPage : Welririx.UI.Web.Controls.Page
	{
		protected Welririx.UI.Web.Controls.Label lblInvalidSession;
		protected HtmlInputText userId;
		protected HtmlInputPassword password;
		protected HtmlSelect serverName;
		protected Welririx.UI.Web.Controls.EditBox LoginDbField;
		protected System.Web.UI.WebControls.Panel Panel1;
		protected System.Web.UI.WebControls.Panel Panel2;
		protected Welririx.UI.Web.Controls.Label lblSecurityMsg;
		protected Welririx.UI.Web.Controls.Button btnAttemptLogin;

		internal HtmlSelect LoginDatabases { get { return serverName; }}
		internal HtmlInputText LoginName   { get { return userId; }}
		internal HtmlInputPassword Password          { get { return password; }}
		internal Welririx.UI.Web.Controls.Button LoginButton { get { return btnAttemptLogin; }}
		internal System.Web.UI.WebControls.Panel SecurityMessagePanel           { get { return Panel2;   }}

		#region Event Handlers
		private void Page_Load(object sender, System.EventArgs e)
		{
			// Page_Load runs on every request, postbacks included, so both flags are cleared each
			// time the page loads.
			m_HasMenu   = false;
			m_HasHeader = false;
		}
		#endregion

		#region Web Designer Required
		/// <summary>
		/// OnInit event for the page.
		/// </summary>
		/// <param name="e">Event Arguments for the OnInit event</param>
		protected override void OnInit(EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}

		private void InitializeComponent()
		{
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
