using System;
using System.Collections;
using System.Collections.Specialized;

using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.AccessControl;
using Welririx.Core.Prefs;
using Welririx.UI.Web;
using Welririx.UI.Web.Controls;
using Welririx.UI.Web.Events;
using Welririx.UI.Web.Utility;
using Welririx.Core.Security;
using Welririx.Core.ConfigurationNew.Derived.Welririx8;

using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Welririx.Login
{
	/// <summary>
	/// LoginApplet
	/// </summary>
	public class LoginApplet : VisualApplet
	{
		private const string ALREADY_LOGGED_ON_FROM_ID = "AlreadyLoggedOnBoxCameFrom";
		private const string LOGGED_IN_USING_SSO	   = "LoggedInUsingSSO";
		private const string AUTOLOGIN_ERROR	   = "LoginSSOError";

		#region Applet Initialization

		///<summary>Called by the UI Framework to indicate that it is time to initialize 
		///the Applet for viewing. </summary>
		public override Result InitView()
		{
			SaveStateValue("DisplayMsg",false);
			// Single sign-on may finish the login and redirect on its own; only when it does not
			// is the login page loaded.
			if(PerformSingleSignOn(false)) return Result.Success;
			// because iframes are processed differently in IE for AJAX, we'll just redirect the
			// browser instead of an AJAX call
			return Reset(new CmdResetView(this.PagePath + "/LoginPage.aspx",this.Context.Moniker.MonikerName,this.Context.InstanceId));
		}//InitView

		private Result Reset(CmdResetView cmd)
		{

			return Page.AddCommand(new CmdRenderViewIndependentScript(cmd.Script));
		}


		///<summary>Called by the UI Framework to indicate that it is time to initialize 
		///the Applet for viewing. In addition to the version without arguments, this
		///version allows you to pass in an status code as an integer.</summary>
		public Result InitView(int iStatusCode)
		{
			// Clears any earlier request to show the security message, so a reload does not show
			// it again.
			SaveStateValue("DisplayMsg",false);
			// because iframes are processed differently in IE for AJAX, we'll just redirect the
			// browser instead of an AJAX call

			return Reset(new CmdResetView(this.PagePath + "/LoginPage.aspx",this.Context.Moniker.MonikerName,this.Context.InstanceId));
		}

		/// <summary>
		/// InitView
		/// </summary>
		/// <param name="bDisplayMessage"></param>
		/// <returns></returns>
		public Result InitView(bool bDisplayMessage)
		{
			SaveStateValue("DisplayMsg",bDisplayMessage);
			// because iframes are processed differently in IE for AJAX, we'll just redirect the
			// browser instead of an AJAX call
			return Reset(new CmdResetView(this.PagePath + "/LoginPage.aspx",this.Context.Moniker.MonikerName,this.Context.InstanceId));
		}

		/// <summary>
		/// InitView
		/// </summary>
		/// <param name="sUserName"></param>
		/// <param name="sWindowsName"></param>
		/// <returns></returns>
		public Result InitView(string sUserName, string sWindowsName)
		{
			// Both names must be non-empty for InitialLoad to show the logged-out message.
			SaveStateValue("InvalidUser",sUserName);
			SaveStateValue("InvalidWindowsName",sWindowsName);
			SaveStateValue("DisplayMsg",false);
			// because iframes are processed differently in IE for AJAX, we'll just redirect the
			// browser instead of an AJAX call
			return Reset(new CmdResetView(this.PagePath + "/LoginPage.aspx",this.Context.Moniker.MonikerName,this.Context.InstanceId));
		}

		/// <summary>
		/// Drops every value this applet keeps in state, so a later login starts without old
		/// messages, pending user or the already-logged-on flag.
		/// </summary>
		protected override void CleanUpStateSettings()
		{
			base.CleanUpStateSettings();

			ClearStateValue("DisplayMsg");
			ClearStateValue("InvalidUser");
			ClearStateValue("InvalidWindowsName");
			ClearStateValue(ALREADY_LOGGED_ON_FROM_ID);
			ClearStateValue("TempUser");
			ClearStateValue("PasswordExpired");
			ClearStateValue(AUTOLOGIN_ERROR);
		}

		/// <summary>
		/// Event triggered by UI Web framework when an Applet can initialize
		/// all of it's controls. This is not triggered on postback, only on first load.
		/// Also, any queries or data access occured earlier than this will still not be able
		/// to access any UI components or controls. 
		/// </summary>
		protected override Result InitialLoad()
		{
			bool bDisplayMessage = false;
			// Each state value is checked for null before the cast, since a first visit may not
			// have saved it.
			if(GetStateValue("DisplayMsg") != null )
			{
				bDisplayMessage = (bool) GetStateValue("DisplayMsg");
			}
			string sInvalidUser = String.Empty;
			string sInvalidWindowsName = String.Empty;
			if(GetStateValue("InvalidUser") != null )
			{
				sInvalidUser = (string) GetStateValue("InvalidUser");
			}
			if(GetStateValue("InvalidWindowsName") != null )
			{
				sInvalidWindowsName = (string) GetStateValue("InvalidWindowsName");
			}

			// The applet fills fields that only LoginPage exposes, so any other page type is a
			// hard error.
			LoginPage loginPage = VContext.Page as LoginPage;
			if (loginPage == null)
			{
				throw new ResultException(new Result(15001L, ResultSeverity.Severity_User, "Error loading Login page. This is usually caused by the resource files not compiling successfully. Run BuildRes.bat and try again."));
			}

			WindowsPrincipalPreferences CurrentPrincipalPreferences = WindowsPrincipalPreferences.CurrentPrincipalPreferences;

			String preferredDataProvider = CurrentPrincipalPreferences.PreferredDataProvider;
			StringCollection listDatabases = ServerApplication.GetLoadedProviderMonikers();
			// The adapter wraps the same collection, so sorting it also orders the loop below
			// alphabetically.
			ArrayList tempList = ArrayList.Adapter(listDatabases);
			tempList.Sort();

			bool found = false;
			foreach (string db in listDatabases)
			{
				loginPage.LoginDatabases.Items.Add(new System.Web.UI.WebControls.ListItem(db, db));
				// The preferred database is selected only if it is still loaded; otherwise the
				// stored login is not filled in either.
				if (db == preferredDataProvider)
				{
					loginPage.LoginDatabases.Value = db;
					found = true;
				}
			}

			if (found)
			{
				string preferredUser = CurrentPrincipalPreferences.PreferredLogin;
				if (preferredUser != null)
				{
					if (ServerApplication.SysConfig.Config.RuntimeFlags.PrepopulateLoginFields)
					{
						loginPage.LoginName.Value = preferredUser;
					}
					// With a known user the cursor goes to the password box whether or not the
					// name is prefilled.
					loginPage.AddCommand(new CmdSetFocus(loginPage.Password.ClientID));
				}
			}

			// An anonymous identity clears both fields, overriding any prefill above.
			if (Welririx.UI.Web.Identity.IsAnonymous)
			{
				loginPage.LoginName.Value = "";
				loginPage.Password.Value  = "";
				loginPage.AddCommand(new CmdSetFocus(loginPage.LoginName.ClientID));
			}
			 
			// Focus goes to the first empty field: the name if blank, else the password.
			if(loginPage.LoginName.Value == string.Empty)
			{
                FirstFocusControl = loginPage.LoginName;
			} else
			{
				FirstFocusControl = loginPage.Password;
			}

			// With one database, or in legacy mode, there is nothing to choose, so the server
			// picker is hidden.
			if (ServerApplication.SysConfig.RuntimeMode == Welririx8Config.RuntimeModes.Legacy || listDatabases.Count == 1)
			{
				Page.AddCommand(new CmdRenderScript("GetView().$('#server').hide();"));
			}
 
			if (bDisplayMessage)
			{
				string securityMessage = "";
				if (AttemptSingleSignOn)
				{
					ServerApplication.Strings.LoadLocalString(ref securityMessage, this, "SecurityLogoutAutoLogin");
				}
				else
				{
					ServerApplication.Strings.LoadLocalString(ref securityMessage, this, "YouBeenLoggedOutForSecurity");
				}
				// The loaded text may hold a {0} placeholder; it is filled with an empty string
				// here.
				securityMessage = string.Format(securityMessage, "");
                SetSecurityMessage(securityMessage);

			}

			if(sInvalidUser.Length > 0 && sInvalidWindowsName.Length > 0)
			{
				string tempString = "";
				ServerApplication.Strings.LoadLocalString(ref tempString, this, "YouBeenLoggedOut");
				// The string's placeholders are {0} Windows name, {1} empty, {2} user name.
				tempString = string.Format(tempString, sInvalidWindowsName, "", sInvalidUser);
				SetSecurityMessage(tempString);
			}

			// Each later message replaces the earlier one in the same label, so an auto-login
			// error wins over the others.
			if ((GetStateValue(AUTOLOGIN_ERROR) != null)
			  && GetStateValue<bool>(AUTOLOGIN_ERROR))
			{
				string tempString = "";
				ServerApplication.Strings.LoadLocalString(ref tempString, this, "AutoLoginError");
				SetSecurityMessage(tempString);
			}

			return base.InitialLoad ();
		}

		/// <summary>
		/// SetSecurityMessage
		/// </summary>
		/// <param name="message"></param>
		private void SetSecurityMessage(string message)
		{
			// Does nothing if the page has no such label; the cast throws if it exists but is not
			// this Label type.
			Welririx.UI.Web.Controls.Label label = (Welririx.UI.Web.Controls.Label)this.FindControl("lblSecurityMsg");
			if (label != null)
			{
				label.Text = message;
				label.ForeColor = System.Drawing.Color.Red;
			}
		}

		/// <summary>
		/// AttemptSingleSignOn
		/// </summary>
		private bool AttemptSingleSignOn
		{
			get { return ServerApplication.SysConfig.AllowAutoLogin; }
		}

		/// <summary>
		/// Validates the query and database connections.  This applet doesn't need
		/// them so we will set it to false
		/// </summary>
		protected override bool ValidateComponentListExists
		{
			get { return false; }
		}
		#endregion

		protected override string PageUrl
		{
			get { return "Core/Login/LoginPage.aspx"; }
		}

		/// <summary>
		/// LoginAfterCheck
		/// </summary>
		/// <param name="passwordExpired"></param>
		/// <returns></returns>
		private Result LoginAfterCheck(bool passwordExpired)
		{
			// Starts as null and is built with +=, relying on Result's addition operator to accept
			// a null left side.
			Result retVal = null;
			// Get the login name and database.	  
			WindowsPrincipalPreferences CurrentPrincipalPreferences = WindowsPrincipalPreferences.CurrentPrincipalPreferences;
			// The user was stored by AttemptLogin once the password matched; without it the login
			// cannot go on.
			AccessControl.IAccessUser accessUser = (AccessControl.IAccessUser)GetStateValue("TempUser");
			if (accessUser != null)
			{
				CurrentPrincipalPreferences.PreferredDataProvider = ((IReadOnlyComponent)accessUser).GetProvider().Name;
				CurrentPrincipalPreferences.PreferredLogin        = accessUser.UserName;
				// Preferences are saved before the login, so a failed login still remembers the
				// database and name.
				retVal += CurrentPrincipalPreferences.Save();
				if (retVal.IsSuccess)
					retVal += accessUser.Login(Identity.CurrentUser, Page.Session.SessionID, true);

				if (retVal.IsSuccess)
				{
					// Stash the user in the session, to avoid another login.
					Page.Session[SessionConstants.CurrentUser] = accessUser;
					// Session user and security context are set before the next step, which needs
					// the logged-in user.
					UserSecurityService.EnterUserSecurityContext(accessUser);

					if (!passwordExpired)
						retVal += DefaultHomeRule();
					else
						retVal += CallChildApplet("Welririx.Login.PasswordExpiredApplet", new EventDelegate(PasswordChanged), null);
				}
			}
			else
				retVal += new Result(1177002, ResultSeverity.Severity_Stop, "Failed to get user");
			return retVal;
		}

		/// <summary>
		/// AttemptLogin
		/// </summary>
		/// <returns></returns>
		public Result AttemptLogin()
		{
			Result retVal = Result.Success;
			string message = "";

			string userInfo = GetControlValue("LoginNameField") as string;
			// An empty or whitespace name stops here with an error, before any database work.
			if (string.IsNullOrWhiteSpace(userInfo))
			{
				string userRequiredMessage = LoadLocalString("UserRequired");
				// The text is put into script without JavaScript encoding, so a quote in the
				// localized string would break the call.
				retVal += Page.AddCommand(new CmdRenderScript("GetView().$('body').inforSignInDialog('showError','" + userRequiredMessage + "',GetView().$('#userId'));"));
				return retVal;
			}

			string passInfo = GetControlValue("PasswordField") as string;
			// A missing password is treated as empty so the compare below never gets null.
			if (passInfo == null) passInfo = "";

			string db = GetControlValue("LoginDatabaseField") as string;

			CDBProvider provider;
			retVal += ServerApplication.GetProvider(db, out provider);
			if (retVal.HasFailed)
			{
				message = LoadLocalString("ErrorGettingProvider", db);
				OpenMessageBox(message);
			}

			AccessControl.IAccessUser user;
			if (retVal.IsSuccess)
			{
				// Assigned, not added, so an earlier warning from GetProvider is dropped here.
				retVal = ServerApplication.NewUserComponent(provider, out user);
				if (retVal.IsSuccess)
				{
					user.UserName = userInfo;
					retVal += user.Load();
				}

				bool userExists = false;
				if (retVal.IsSuccess)
				{
					// A successful load can still report no data; that means the name does not
					// exist in the chosen database.
					if (retVal.Code == Result.NoDataFound.Code)
					{
						string userInvalid = LoadLocalString("UserNotFoundMessage", userInfo, db);
						// try to clean up all \s\s\s\s -based spacing vs encoding, to get it to look identical between to the framework and Windows:
						userInvalid = HtmlUtils.EscapeText(userInvalid);
						// Turning non-breaking spaces back into plain spaces lets the browser wrap
						// the message.
						userInvalid = userInvalid.Replace("&nbsp;", " "); // this allows it to break words, similar to normal controls in UI
						// Encoded last, after HTML escaping, so the text sits inside the
						// single-quoted script string.
						userInvalid = HttpUtility.JavaScriptStringEncode(userInvalid);
						retVal += Page.AddCommand(new CmdRenderScript("GetView().$('body').inforSignInDialog('showError','" + userInvalid + "',GetView().$('#userId'));"));
						userExists = false;
					}
					else
						userExists = true;
				}

				if (retVal.IsSuccess)
				{
					if (userExists == true)
					{
						bool passwordExpired = false;
						bool passwordOkay = false;
						retVal += user.ComparePassword(passInfo, out passwordOkay);
						if (retVal.IsSuccess && (passwordOkay == false))
						{
							string passwordInvalid = LoadLocalString("PasswordIncorrectMessage");
							retVal += Page.AddCommand(new CmdRenderScript("GetView().$('body').inforSignInDialog('showError','" + passwordInvalid + "',GetView().$('#password'));"));
						}

						// An expired password still counts as a match: login goes on, and
						// LoginAfterCheck then sends the user to change it.
						if (retVal.Code == AccessControl.ACErrorCodes.PasswordExpired)
						{
							passwordExpired = true;
							retVal       = Result.Success;
							passwordOkay = true;
						}

						if (retVal.IsSuccess)
						{
							if (passwordOkay)
							{
								SaveStateValue("TempUser", user);
								string lastUser;

								retVal += user.GetWindowsNameForValidUser(out lastUser);
								// Another Windows name on this account means a session is active
								// elsewhere; the user must confirm before taking it over.
								if (retVal.IsSuccess && (lastUser != null) && (lastUser.Length > 0)
								  && (lastUser.CompareTo(Identity.CurrentUser) != 0))
								{
									// Zero marks the prompt as coming from the manual login;
									// single sign-on stores 1. An expired password is kept for the answer.
									SaveStateValue(ALREADY_LOGGED_ON_FROM_ID, 0);
									SaveStateValue("PasswordExpired", passwordExpired);
									message = "";
									ServerApplication.Strings.LoadLocalString(ref message, this, "UserAlreadyLogin");
									message = string.Format(message, lastUser, user.UserName);
									retVal += OpenMessageBox(message,
										CmdShowMessageBox.MessageBoxType.YesNo,
										new EventDelegate(OnAttemptLoginClosed),
										CmdShowMessageBox.MessageBoxButton.No);
								}
								else
									retVal += LoginAfterCheck(passwordExpired);
							}
						}
						// Checked after the login flow, these codes replace the result with the
						// shown message box.
						if (retVal.Code == AccessControl.ACErrorCodes.EmployeeNotActive)
						{
							string employeeNotActiveMessage = ServerApplication.Strings.LoadLocalString("EmployeeNotActiveMessage", this);
							retVal = OpenMessageBox(employeeNotActiveMessage);
						}

						if (retVal.Code == AccessControl.ACErrorCodes.AccountLockedOut)
						{
							string userTooManyLoginAttempts = ServerApplication.Strings.LoadLocalString("TooManyLoginAttempts",this);
							retVal = OpenMessageBox(userTooManyLoginAttempts);
						}
					}
				}
			}
			return retVal;
		}

		/// <summary>
		/// Handles the already-logged-on prompt for both flows; the stored marker picks which flow
		/// resumes.
		/// </summary>
		public Result OnAttemptLoginClosed(params object[] args)
		{
		  Result retVal = Result.Success;
			string button = "";
			if (args != null && args.Length > 0)
			{
				int alreadyLoggedOnBoxCameFrom      = 0;
				object alreadyLoggedOnBoxCameFromObject = GetStateValue(ALREADY_LOGGED_ON_FROM_ID);
				if (alreadyLoggedOnBoxCameFromObject != null)
				{
					alreadyLoggedOnBoxCameFrom = (int)alreadyLoggedOnBoxCameFromObject;
				}

				button = args[0].ToString();

				// kick this off because already logged in elsewhere
				// and use selected password
				if (button == CmdShowMessageBox.MessageBoxButton.Yes.ToString())
				{
					// For single sign-on, force skips the already-logged-on check so the prompt
					// does not repeat.
					if (alreadyLoggedOnBoxCameFrom == 1)
						PerformSingleSignOn(true);
					else
						retVal += LoginAfterCheck(GetStateValue<bool>("PasswordExpired"));
				}
				else if (alreadyLoggedOnBoxCameFrom == 1)
				{
					// Declining the single sign-on prompt reloads the page; declining a manual one
					// leaves the form as it is.
					retVal = Page.AddCommand(new CmdResetView(this.PagePath + "/LoginPage.aspx",this.Context.Moniker.MonikerName,this.Context.InstanceId));
				}
			}
			return retVal;
		}

		public Result PasswordChanged(params object[] args)
		{
			Result retVal = Result.Success;
			// The child applet passes true when the password was changed; anything else leaves the
			// user where they are.
			if (args.Length == 1 && (bool)args[0])
				DefaultHomeRule();
			return retVal;
		}

		/// <summary>
		/// Use their Windows login name as their Welririx login name.
        /// (Don't use the identity of the current thread. If App Server,
        ///  then Joe Blow's web login's thread's identity is admin.)
		/// </summary>
		private bool PerformSingleSignOn(bool force)
		{
			// Returns true once a user was found and logged in, or when the login waits on the
			// already-logged-on prompt.
			bool success			   = false;
			if (AttemptSingleSignOn)
			{
				var preferences      = WindowsPrincipalPreferences.CurrentPrincipalPreferences;
				var preferredDb      = preferences.PreferredDataProvider;
				var databases        = ServerApplication.GetLoadedProviderMonikers();
				bool preferredExists = false;
				foreach (string moniker in databases)
				{
					if (moniker == preferredDb)
					{
						preferredExists = true;
						break;
					}
				}
				// The preferred database is used if still loaded; otherwise the first loaded one;
				// with none nothing is tried.
				string db = null;
				if (preferredExists)
					db = preferredDb;
				else if (databases.Count > 0)
					db = databases[0];
				if (db != null)
				{
					CDBProvider provider;
					Result result = ServerApplication.GetProvider(db, out provider);
					if (result.HasFailed)
					{
						string message = LoadLocalString("ErrorGettingProvider", db);
						OpenMessageBox(message);
					}

					if (result.IsSuccess)
					{
						AccessControl.IAccessUser user = null;
						result = ServerApplication.NewUserComponent(provider, out user);
						if (result.IsSuccess)
							result = user.LoadByNTUserName(Identity.CurrentUser);
						// A Windows name with no matching user is not an error, so no auto-login
						// error is flagged.
						if (result.IsSuccess && !result.IsNoDataFound)
						{
							preferences.PreferredDataProvider = db;
							preferences.PreferredLogin        = user.UserName;
							preferences.Save();
							if (result.IsSuccess)
							{
								success = true;

								string lastUser;
								result += user.GetWindowsNameForValidUser(out lastUser);
								if (!force && result.IsSuccess && (lastUser != null) && (lastUser.Length > 0)
								  && (lastUser.CompareTo(Identity.CurrentUser) != 0))
								{
									SaveStateValue(ALREADY_LOGGED_ON_FROM_ID, 1);
									var message = "";
									ServerApplication.Strings.LoadLocalString(ref message, this, "UserAlreadyLogin");
									message = string.Format(message, lastUser, user.UserName);
									OpenMessageBox(message,
										CmdShowMessageBox.MessageBoxType.YesNo,
										new EventDelegate(OnAttemptLoginClosed),
										CmdShowMessageBox.MessageBoxButton.No);
								}
								else
								{
									result += user.Login(Identity.CurrentUser, Page.Session.SessionID, true);
									if (result.IsSuccess)
									{
										Page.Session[SessionConstants.CurrentUser]          = user;
										// The window and time of this request are stored for the
										// session checks that follow.
										Page.Session[SessionConstants.LastRequestWindowID]  = Context.InstanceId;
										Page.Session[SessionConstants.LastRequestDateTime]  = DateTime.Now;
										Page.Session[LOGGED_IN_USING_SSO]					= true;
										DefaultHomeRule();
									}
									else
										success = false;
								}
							}
						}
						// An error is flagged only when no user was logged in; the flag makes the
						// login page show AutoLoginError.
						if (!success && result.HasFailed)
						{
							// couldn't successfully do single sign on, and got an error when trying,
							// so let the server know to let the user know the error
							SaveStateValue(AUTOLOGIN_ERROR, true);
						}
					}
				}
			}
			return success;
		}

	}
}
