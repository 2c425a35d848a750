// Stand-in for the framework's web layer (Welririx.UI.Web and its namespaces): applets kept in the
// session, the pages that host them, their controls, and the commands a page writes as script. See README.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Compilation;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.UI.Web.Controls;
using Welririx.UI.Web.Events;
using Page = Welririx.UI.Web.Controls.Page;

namespace Welririx.UI.Web
{
	public static class Identity
	{
		/// <summary>The visitor's Windows name: the request's REMOTE_USER, which the web server fills from
		/// Basic credentials; empty for an anonymous visitor.</summary>
		public static string CurrentUser => HttpContext.Current.Request.ServerVariables["REMOTE_USER"] ?? "";
		public static bool IsAnonymous => CurrentUser.Length == 0;
	}

	public static class SessionConstants
	{
		public const string CurrentUser = "CurrentUser";
		public const string LastRequestWindowID = "LastRequestWindowID";
		public const string LastRequestDateTime = "LastRequestDateTime";
	}

	public class AppletMoniker
	{
		public string MonikerName { get; set; }
	}

	public class AppletContext
	{
		public AppletMoniker Moniker { get; } = new AppletMoniker();
		public string InstanceId { get; } = Guid.NewGuid().ToString("N");
	}

	/// <summary>An applet lives in the session under its instance id; its pages carry instance=&lt;id&gt;.</summary>
	public abstract class VisualApplet
	{
		readonly Dictionary<string, object> state = new Dictionary<string, object>();
		EventDelegate pendingAnswer;

		protected VisualApplet()
		{
			Context.Moniker.MonikerName = GetType().FullName;
		}

		/// <summary>Creates the applet by its type name and keeps it in the page's session.</summary>
		public static VisualApplet Create(string typeName, Page page)
		{
			var applet = (VisualApplet)Activator.CreateInstance(BuildManager.GetType(typeName, true));
			applet.Page = page;
			page.Session[applet.Context.InstanceId] = applet;
			return applet;
		}

		/// <summary>Calls the InitView overload that takes these arguments.</summary>
		public Result StartView(object[] args) =>
			(Result)GetType().GetMethod("InitView", (args ?? new object[0]).Select(a => a.GetType()).ToArray()).Invoke(this, args);

		public AppletContext Context { get; } = new AppletContext();
		public Page Page { get; set; }
		/// <summary>The applet's view context: the applet itself, whose Page is the current page.</summary>
		public VisualApplet VContext => this;
		/// <summary>The module's folder: /Core/ and the last part of the applet's namespace.</summary>
		protected string PagePath => "/Core/" + GetType().Namespace.Split('.').Last();
		protected virtual string PageUrl => PagePath;
		protected virtual bool ValidateComponentListExists => true;
		protected AccessControl.IAccessUser CurrentUser => Page.Session[SessionConstants.CurrentUser] as AccessControl.IAccessUser;

		public abstract Result InitView();
		protected internal virtual Result InitialLoad() => Result.Success;

		protected virtual void CleanUpStateSettings()
		{
			state.Clear();
		}

		protected void SaveStateValue(string key, object value) => state[key] = value;
		protected object GetStateValue(string key) => state.TryGetValue(key, out var value) ? value : null;
		protected T GetStateValue<T>(string key) => (T)GetStateValue(key);
		protected void ClearStateValue(string key) => state.Remove(key);
		protected string LoadLocalString(string key, params object[] args) => ServerApplication.Strings.LoadLocalString(key, this, args);

		protected Control FindControl(string id) => Page.FindControl(id);

		/// <summary>The value of the page control whose ID or field attribute is name.</summary>
		protected object GetControlValue(string name) =>
			ValueOf(All(Page).FirstOrDefault(c => c.ID == name || ((c as HtmlControl)?.Attributes ?? (c as WebControl)?.Attributes)?["field"] == name));

		protected object GetControlValueContaining(string text) => ValueOf(All(Page).FirstOrDefault(c => c.ID != null && c.ID.Contains(text)));

		static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

		static object ValueOf(Control control) =>
			control is HtmlInputControl input ? input.Value : control is HtmlSelect select ? select.Value : (control as ITextControl)?.Text;

		protected Control FirstFocusControl
		{
			set { Page.AddCommand(new CmdSetFocus(value.ClientID)); }
		}

		protected Result SetValidationMessage(string control, string message) => Page.AddCommand(new CmdSetValidationMsg(control, message));

		protected Result OpenMessageBox(string message) => Page.AddCommand(new CmdShowMessageBox(message, CmdShowMessageBox.MessageBoxType.OK));

		/// <summary>Asks; the answer comes back to the callback as its one argument.</summary>
		protected Result OpenMessageBox(string message, CmdShowMessageBox.MessageBoxType type, EventDelegate callback, CmdShowMessageBox.MessageBoxButton defaultButton)
		{
			pendingAnswer = callback;
			return Page.AddCommand(new CmdShowMessageBox(message, type));
		}

		internal Result Answer(string button)
		{
			var callback = pendingAnswer;
			pendingAnswer = null;
			return callback?.Invoke(button);
		}

		/// <summary>Navigates the view to url?instance=&lt;this applet&gt;.</summary>
		protected Result OpenModalWindow(string url, int width, int height, string title) =>
			Page.AddCommand(new CmdRenderScript(CmdResetView.Navigate(url + "?instance=" + Context.InstanceId)));

		/// <summary>Creates the child by its type name, linked to this applet and the callback.</summary>
		protected Result CallChildApplet(string typeName, EventDelegate callback, params object[] args)
		{
			var child = (ChildVisualApplet)Create(typeName, Page);
			child.parent = this;
			child.callback = callback;
			return child.StartView(args);
		}

		protected void Close()
		{
			CleanUpStateSettings();
			Page.Session.Remove(Context.InstanceId);
		}

		/// <summary>Closes the applet and sends the view home.</summary>
		protected Result DefaultHomeRule()
		{
			Close();
			return Page.AddCommand(new CmdRenderScript(CmdResetView.Navigate("/")));
		}
	}

	/// <summary>An applet that another applet opened.</summary>
	public abstract class ChildVisualApplet : VisualApplet
	{
		internal VisualApplet parent;
		internal EventDelegate callback;

		/// <summary>Closes this child and hands the result to the parent's callback.</summary>
		protected Result CloseModalView(object result, bool refresh)
		{
			Close();
			parent.Page = Page;
			return callback(result);
		}
	}
}

namespace Welririx.UI.Web.Controls
{
	/// <summary>Finds its applet on load; on first load calls its InitialLoad, on a postback hands a
	/// message-box answer (__MSGBOX) to it; renders the commands as startup script.</summary>
	public class Page : System.Web.UI.Page
	{
		const string StandInClientScript = @"function GetView(){return window;}
window.$=function(s){var e=document.querySelector(s);return{el:e,hide:function(){e.style.display='none';},
inforSignInDialog:function(a,m,t){var d=document.createElement('div');d.style.color='red';d.innerHTML=m;t.el.parentNode.insertBefore(d,t.el);}};};
function __box(m,yn){if(!yn){alert(m);return;}var f=document.forms[0],i=document.createElement('input');
i.type='hidden';i.name='__MSGBOX';i.value=confirm(m)?'Yes':'No';f.appendChild(i);f.submit();}
";
		protected bool m_HasMenu = true;
		protected bool m_HasHeader = true;
		readonly List<Command> commands = new List<Command>();
		internal VisualApplet Applet { get; private set; }

		public Result AddCommand(Command command)
		{
			commands.Add(command);
			return Result.Success;
		}

		protected override void OnLoad(EventArgs e)
		{
			Applet = Session[Request["instance"] ?? ""] as VisualApplet;
			if (Applet != null)
			{
				Applet.Page = this;
				if (!IsPostBack)
					Applet.InitialLoad();
				else if (Request.Form["__MSGBOX"] != null)
					Applet.Answer(Request.Form["__MSGBOX"]);
			}
			base.OnLoad(e);
		}

		protected override void OnPreRender(EventArgs e)
		{
			ClientScript.RegisterStartupScript(typeof(Page), "commands", StandInClientScript + string.Join("\n", commands.Select(c => c.Script)), true);
			base.OnPreRender(e);
		}
	}

	public class Label : System.Web.UI.WebControls.Label { }

	public class EditBox : TextBox { }

	public class NavigationBar : Control { }

	/// <summary>On a click calls the applet's public method named in CommandName.</summary>
	public class Button : System.Web.UI.WebControls.Button
	{
		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			var applet = ((Page)Page).Applet;
			applet.GetType().GetMethod(CommandName, Type.EmptyTypes).Invoke(applet, null);
		}
	}
}

namespace Welririx.UI.Web.Events
{
	public delegate Result EventDelegate(params object[] args);

	/// <summary>A command: the script a page writes for it.</summary>
	public abstract class Command
	{
		public string Script { get; protected set; }
	}

	public class CmdRenderScript : Command
	{
		public CmdRenderScript(string script) { Script = script; }
	}

	public class CmdRenderViewIndependentScript : CmdRenderScript
	{
		public CmdRenderViewIndependentScript(string script) : base(script) { }
	}

	public class CmdResetView : Command
	{
		public CmdResetView(string url, string moniker, string instance)
		{
			Script = Navigate(url + "?moniker=" + moniker + "&instance=" + instance);
		}

		internal static string Navigate(string url) => "GetView().location.href='" + url + "';";
	}

	public class CmdSetFocus : Command
	{
		public CmdSetFocus(string clientId) { Script = "document.getElementById('" + clientId + "').focus();"; }
	}

	public class CmdSetValidationMsg : Command
	{
		public CmdSetValidationMsg(string control, string message)
		{
			Script = "GetView().$('body').inforSignInDialog('showError','" + HttpUtility.JavaScriptStringEncode(message) + "',GetView().$('#" + control + "'));";
		}
	}

	public class CmdShowMessageBox : Command
	{
		public enum MessageBoxType { OK, YesNo }
		public enum MessageBoxButton { OK, Yes, No }

		public CmdShowMessageBox(string message, MessageBoxType type)
		{
			Script = "__box('" + HttpUtility.JavaScriptStringEncode(message) + "'," + (type == MessageBoxType.YesNo ? "true" : "false") + ");";
		}
	}
}

namespace Welririx.UI.Web.Utility
{
	public static class HtmlUtils
	{
		/// <summary>HTML-encodes the text, with runs of spaces as &amp;nbsp;.</summary>
		public static string EscapeText(string text) =>
			Regex.Replace(HttpUtility.HtmlEncode(text), " {2,}", m => m.Value.Replace(" ", "&nbsp;"));
	}
}
