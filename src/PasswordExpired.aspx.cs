/*
 * Code-behind for the modal that PasswordExpiredApplet opens. It declares buttons, labels, a
 * navigation bar and two edit boxes, ebNew1 and ebNew2. OnOk reads these boxes as the new password
 * and its confirmation. OnInit attaches the empty Page_Load handler before calling base OnInit.
 */
using System;
using Welririx.UI.Web.Controls;

namespace Welririx.Login
{
	/// <summary>
	/// Summary description for PasswordExpired.
	/// </summary>
	public class PasswordExpired : Page
	{
		protected Welririx.UI.Web.Controls.EditBox ebNew1;
		protected Welririx.UI.Web.Controls.NavigationBar NavigationBar1;
		protected Welririx.UI.Web.Controls.Button button2;
		protected Welririx.UI.Web.Controls.Button button3;
		protected Welririx.UI.Web.Controls.Button button4;
		protected Welririx.UI.Web.Controls.Label Label1;
		protected Welririx.UI.Web.Controls.Label Label2;
		protected Welririx.UI.Web.Controls.EditBox ebNew2;
		#region Event Handlers
		private void Page_Load(object sender, System.EventArgs e)
		{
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
