/*
 * Code-behind page holding a label and navigation bar; OnInit attaches an empty Page_Load handler
 * to the Load event, then runs base initialization.
 */
using System;
using Welririx.UI.Web.Controls;

namespace Welririx.Login
{

	/// <summary>
	/// Summary description for InactivityMessage.
	/// </summary>
	public class InactivityMessage : Page
	{
		protected Label Label1;
		protected NavigationBar NavigationBar1;

		#region Event Handlers
		private void Page_Load(object sender, System.EventArgs e)
		{
		}
		#endregion

		#region Web Designer Required
		protected override void OnInit(EventArgs e)
		{
			// Attaching the handler before base initialization ensures Page_Load is registered
			// when Load fires.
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
