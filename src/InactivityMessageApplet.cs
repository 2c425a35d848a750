/*
 * Child applet that opens InactivityMessage.aspx, under its page path, as a 600 by 236 modal
 * titled "Inactivity Warning". In InitialLoad it fills the lbInactivityMessage label with the
 * localized inactivityMessage string, then lets base loading continue.
 */
using Welririx.Core;
using Welririx.UI.Web;
using Welririx.UI.Web.Controls;
using Welririx.UI.Web.Events;

namespace Welririx.Login
{
	/// <summary>
	/// Summary description for InactivityMessageApplet.
	/// </summary>
	public class InactivityMessageApplet : ChildVisualApplet
	{
		public InactivityMessageApplet()
		{
		}

		#region Overrides
		protected override string PageUrl
		{
			get { return this.PagePath + "/InactivityMessage.aspx"; }
		}

		/// <summary>
		/// Custom inits
		/// </summary>
		/// <returns></returns>
		public override Result InitView()
		{
			return OpenModalWindow(this.PageUrl,600,236, "Inactivity Warning");
		}

		/// <summary>
		/// InitialLoad
		/// </summary>
		/// <returns></returns>
		protected override Result InitialLoad()
		{
			// If the lookup yields null, setting Text on the next line throws.
			Label message  = (Label) this.FindControl("lbInactivityMessage");
			message.Text = this.LoadLocalString("inactivityMessage");
			return base.InitialLoad ();
		}
		#endregion
	}
}
