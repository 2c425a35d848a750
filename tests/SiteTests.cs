/*
 * Drives the running site over HTTP, each test starting from the seed files copied into App_Data.
 * A Browser keeps one visitor's session cookie and, optionally, a Basic header that the server
 * turns into a Windows name. It loads "/", then follows the URL that the page's script navigates
 * to. Each assertion matches the HTML or script the server wrote, or the App_Data files it
 * changed. Expected messages are built from the applets' .resx strings, using the same encoding
 * the page commands use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;
using Xunit;

namespace Welririx.Login.Tests
{
	/// <summary>The seven jobs, through the pages served by ./run (SITE_URL, SITE_DIR), each from the seed data.</summary>
	public class SiteTests
	{
		/// <summary>
		/// The App_Data folder under SITE_DIR holds the files these tests reset, edit and inspect.
		/// </summary>
		static readonly string SiteDir = Environment.GetEnvironmentVariable("SITE_DIR");
		static string DataFile(string name) => Path.Combine(SiteDir, "App_Data", name);

		/// <summary>
		/// xUnit builds a new instance for each test, so this runs before every test. Overwriting
		/// each seed file undoes the settings, user rows and preferences that an earlier test
		/// changed; files with no seed copy are left as they are.
		/// </summary>
		public SiteTests()
		{
			foreach (var file in Directory.GetFiles(Path.Combine(SiteDir, "..", "stubs", "site", "App_Data")))
				File.Copy(file, DataFile(Path.GetFileName(file)), true);
		}

		/// <summary>
		/// Only a line that already starts with "key=" is replaced, so an unknown key changes
		/// nothing. SystemConfig reads the settings file at each use, so the next request sees the
		/// new value.
		/// </summary>
		static void Setting(string key, string value) =>
			File.WriteAllLines(DataFile("settings"), File.ReadAllLines(DataFile("settings")).Select(l => l.StartsWith(key + "=") ? key + "=" + value : l));

		/// <summary>The string of that applet's resources, formatted as the page shows it.</summary>
		static string Text(string applet, string key, params object[] args) =>
			string.Format(XDocument.Load(Path.Combine(SiteDir, "..", "src", applet + ".resx")).Root.Elements("data").Single(d => (string)d.Attribute("name") == key).Element("value").Value, args);

		/// <summary>
		/// This matches the script CmdSetValidationMsg writes, minus its leading
		/// "GetView().$('body')." and trailing semicolon. A Contains check finds it inside the
		/// page's startup script.
		/// </summary>
		static string ErrorAt(string message, string control) =>
			"inforSignInDialog('showError','" + HttpUtility.JavaScriptStringEncode(message) + "',GetView().$('#" + control + "'))";

		/// <summary>
		/// This matches the script CmdShowMessageBox writes. With yesNo true the page asks a
		/// question whose answer is posted back as __MSGBOX.
		/// </summary>
		static string Box(string message, bool yesNo) => "__box('" + HttpUtility.JavaScriptStringEncode(message) + "'," + (yesNo ? "true" : "false") + ")";

		/// <summary>A visitor with a session of its own: reads the page, posts its form, follows the view.</summary>
		class Browser
		{
			/// <summary>
			/// The cookie container keeps the session cookie between requests, which the applet
			/// needs because it lives in the session. Each Browser is therefore a separate visitor.
			/// </summary>
			readonly HttpClient http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() })
			{
				BaseAddress = new Uri(Environment.GetEnvironmentVariable("SITE_URL"))
			};
			/// <summary>
			/// These hold the last page loaded; Post sends the form back to Url.
			/// </summary>
			public string Url, Html;

			/// <summary>
			/// With no name, no header is sent and the visitor is anonymous. Otherwise the name
			/// goes out as Basic credentials with a fixed password, and the server exposes it as
			/// REMOTE_USER.
			/// </summary>
			public Browser(string windowsUser = null)
			{
				if (windowsUser != null)
					http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(windowsUser + ":x")));
			}

			/// <summary>Where the page's script sends the view, or empty.</summary>
			public string View => Regex.Match(Html, @"GetView\(\)\.location\.href='([^']*)'").Groups[1].Value;

			public Browser Go(string url) => Load(url, http.GetAsync(url).Result);

			public Browser Follow() => Go(View);

			/// <summary>
			/// Every hidden input written as type, then name, then value is copied, so ASP.NET's
			/// hidden view-state fields go back with the form. Each "name=value" argument is split
			/// at its first '=' and overrides a hidden field of the same name. Two hidden inputs
			/// with one name make ToDictionary throw.
			/// </summary>
			public Browser Post(params string[] fields)
			{
				var form = Regex.Matches(Html, "<input type=\"hidden\" name=\"([^\"]+)\"[^>]*value=\"([^\"]*)\"").Cast<Match>()
					.ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
				foreach (var field in fields.Select(f => f.Split(new[] { '=' }, 2)))
					form[field[0]] = field[1];
				return Load(Url, http.PostAsync(Url, new FormUrlEncodedContent(form)).Result);
			}

			/// <summary>
			/// Posting the button's name with its caption makes ASP.NET raise that button's click.
			/// The other three fields are the sign-in page's server list, login box and password
			/// box.
			/// </summary>
			public Browser SignIn(string user, string password, string database = "Production") =>
				Post("serverName=" + database, "userId=" + user, "password=" + password, "btnAttemptLogin=Sign in");

			/// <summary>
			/// A 401 is accepted because the server challenges an anonymous visitor while still
			/// serving the page. The HTML becomes the assertion message when the status is anything
			/// else.
			/// </summary>
			Browser Load(string url, HttpResponseMessage response)
			{
				Url = url;
				Html = response.Content.ReadAsStringAsync().Result;
				// The server challenges a visitor without credentials, and still serves the page to them.
				Assert.True(response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Unauthorized, Html);
				return this;
			}
		}

		/// <summary>
		/// "/" answers with script that sends the view to the sign-in page, and Follow loads that
		/// page.
		/// </summary>
		static Browser SignInPage(string windowsUser = null) => new Browser(windowsUser).Go("/").Follow();

		/// <summary>
		/// A sign-in succeeds when the view goes to "/", and the home page there names the user and
		/// the Production database.
		/// </summary>
		static void AssertHome(Browser browser, string user)
		{
			Assert.Equal("/", browser.View);
			Assert.Contains("Signed in as " + user + " on Production", browser.Follow().Html);
		}

		[Fact]
		public void SignInPageOffersTheDatabasesAndThePreferredLogin()
		{
			// With a Windows name, Production is preselected, the login box is filled with alice,
			// and focus goes to the password box, not the login box.
			var page = SignInPage(@"CORP\alice");
			Assert.Matches("^/Core/Login/LoginPage.aspx\\?moniker=Welririx.Login.LoginApplet&instance=\\w+$", page.Url);
			Assert.Matches("<option selected=\"selected\" value=\"Production\">Production</option>\\s*<option value=\"Training\">", page.Html);
			Assert.Contains("id=\"userId\" type=\"text\" field=\"LoginNameField\" value=\"alice\"", page.Html);
			Assert.Contains("document.getElementById('password').focus();", page.Html);
			Assert.DoesNotContain("getElementById('userId')", page.Html);
			Assert.DoesNotContain("#server').hide()", page.Html);

			// An anonymous visitor gets an empty login box, with focus there instead.
			page = SignInPage();
			Assert.Contains("id=\"userId\" type=\"text\" field=\"LoginNameField\" value=\"\"", page.Html);
			Assert.Contains("document.getElementById('userId').focus();", page.Html);
			Assert.DoesNotContain("getElementById('password')", page.Html);

			// In Legacy runtime mode the page script hides the server list.
			Setting("RuntimeMode", "Legacy");
			Assert.Contains("GetView().$('#server').hide();", SignInPage(@"CORP\alice").Html);
		}

		[Fact]
		public void SignInPageShowsWhyTheVisitorWasSignedOut()
		{
			// The arg query values choose the sign-out message. "true" gives the security message;
			// a login and a Windows name give YouBeenLoggedOut with the Windows name first and the
			// login third. %5C is the encoded backslash.
			Assert.Contains("<span id=\"lblSecurityMsg\" style=\"color:Red;\">" + Text("LoginApplet", "YouBeenLoggedOutForSecurity", "") + "</span>",
				new Browser().Go("/?arg=true").Follow().Html);
			Assert.Contains(">" + Text("LoginApplet", "YouBeenLoggedOut", @"CORP\laptop7", "", "erin") + "<",
				new Browser().Go("/?arg=erin&arg=CORP%5Claptop7").Follow().Html);
			// An arg of 1 leaves the message label empty.
			Assert.Contains("<span id=\"lblSecurityMsg\"></span>", new Browser().Go("/?arg=1").Follow().Html);

			// With auto-login on and a Windows name, the security sign-out uses its own message.
			Setting("AllowAutoLogin", "true");
			Assert.Contains(">" + Text("LoginApplet", "SecurityLogoutAutoLogin", "") + "<", new Browser(@"CORP\alice").Go("/?arg=true").Follow().Html);
		}

		[Fact]
		public void SignInTakesTheVisitorHome()
		{
			AssertHome(SignInPage(@"CORP\alice").SignIn("alice", "Alice#2024"), "alice");
			// After sign-in both Windows-name columns of alice's row hold CORP\alice, and
			// preferences keep one row for that Windows name.
			Assert.Contains(@"alice|Alice#2024|CORP\alice|CORP\alice|Active", File.ReadAllLines(DataFile("Production.users")));
			Assert.Equal(new[] { @"CORP\alice|Production|alice" }, File.ReadAllLines(DataFile("preferences")));

			// Only the view is checked here, since AssertHome expects Production. The preference
			// row is replaced in place, not added.
			Assert.Equal("/", SignInPage(@"CORP\alice").SignIn("alice", "Train#2024", "Training").View);
			Assert.Equal(new[] { @"CORP\alice|Training|alice" }, File.ReadAllLines(DataFile("preferences")));
		}

		[Fact]
		public void SignInRefusesWhatItCannotAccept()
		{
			// One page is reused for all five attempts: each Post replaces Html, whose hidden
			// fields feed the next post.
			var page = SignInPage(@"CORP\alice");
			Assert.Contains(ErrorAt(Text("LoginApplet", "UserRequired"), "userId"), page.SignIn(" ", "x").Html);
			Assert.Contains(ErrorAt(Text("LoginApplet", "UserNotFoundMessage", "zoe", "Production"), "userId"), page.SignIn("zoe", "x").Html);
			Assert.Contains(ErrorAt(Text("LoginApplet", "PasswordIncorrectMessage"), "password"), page.SignIn("alice", "wrong").Html);
			Assert.Contains(Box(Text("LoginApplet", "EmployeeNotActiveMessage"), false), page.SignIn("carol", "Carol#2024").Html);
			Assert.Contains(Box(Text("LoginApplet", "TooManyLoginAttempts"), false), page.SignIn("dave", "Dave#2024").Html);
			// No attempt navigated anywhere, and a fresh visitor at "/" is not shown as signed in.
			Assert.Equal("", page.View);
			Assert.DoesNotContain("Signed in", new Browser(@"CORP\alice").Go("/").Html);
		}

		[Fact]
		public void SignInAsksBeforeTakingOverASessionOpenElsewhere()
		{
			var page = SignInPage(@"CORP\erin");
			// erin's row records CORP\laptop7 as the last Windows name, so signing in from
			// CORP\erin first asks to take over that session.
			var question = Box(Text("LoginApplet", "UserAlreadyLogin", @"CORP\laptop7", "erin"), true);
			Assert.Contains(question, page.SignIn("erin", "Erin#2024").Html);
			// Answering No leaves the sign-in page in place and erin's row unchanged; a second
			// attempt asks again, and Yes goes home.
			Assert.Contains("id=\"userId\"", page.Post("__MSGBOX=No").Html);
			Assert.Equal("", page.View);
			Assert.Contains(@"erin|Erin#2024|CORP\erin|CORP\laptop7|Active", File.ReadAllLines(DataFile("Production.users")));

			Assert.Contains(question, page.SignIn("erin", "Erin#2024").Html);
			AssertHome(page.Post("__MSGBOX=Yes"), "erin");
		}

		[Fact]
		public void ExpiredPasswordMustBeChangedBeforeGoingHome()
		{
			// Signing in from the Windows name bob last used asks nothing and goes straight to the
			// expired-password page.
			Assert.StartsWith("/Core/Login/PasswordExpired.aspx?instance=", SignInPage(@"CORP\laptop7").SignIn("bob", "Bob#2024").View);
			var page = SignInPage(@"CORP\bob").SignIn("bob", "Bob#2024");
			Assert.Contains(Box(Text("LoginApplet", "UserAlreadyLogin", @"CORP\laptop7", "bob"), true), page.Html);
			Assert.StartsWith("/Core/Login/PasswordExpired.aspx?instance=", page.Post("__MSGBOX=Yes").View);
			page.Follow();
			// Each candidate is posted as both new passwords, and the resulting HTML is returned.
			Func<string, string, string> change = (first, second) => page.Post("ebNew1=" + first, "ebNew2=" + second, "btnOk=OK").Html;
			// Each bad candidate passes every earlier check and fails one. For example, "short"
			// fails the length check, whose message carries the minimum length, expected here as
			// 8. "NoSpecial1" has mixed case and a digit but only letters and digits. "Bob#2024"
			// passes the format checks but is the current password.
			Assert.Contains(ErrorAt(Text("PasswordExpiredApplet", "ConfirmPassword"), "ebNew1"), change("NewPass#99", "NewPass#98"));
			Assert.Contains(ErrorAt(Text("PasswordExpiredApplet", "PasswordTooShort", 8), "ebNew1"), change("short", "short"));
			Assert.Contains(ErrorAt(Text("PasswordExpiredApplet", "PasswordNotMixedCase"), "ebNew1"), change("alllowercase1!", "alllowercase1!"));
			Assert.Contains(ErrorAt(Text("PasswordExpiredApplet", "PasswordNoNumeric"), "ebNew1"), change("NoDigits!", "NoDigits!"));
			Assert.Contains(ErrorAt(Text("PasswordExpiredApplet", "PasswordNoSpecialCharacter"), "ebNew1"), change("NoSpecial1", "NoSpecial1"));
			Assert.Contains(ErrorAt(Text("PasswordExpiredApplet", "PasswordNotUnique"), "ebNew1"), change("Bob#2024", "Bob#2024"));
			// After a valid change the same page sends the view home, and the new password works
			// on a later sign-in.
			change("NewPass#99", "NewPass#99");
			AssertHome(page, "bob");

			AssertHome(SignInPage(@"CORP\bob").SignIn("bob", "NewPass#99"), "bob");
		}

		[Fact]
		public void SingleSignOnUsesTheWindowsName()
		{
			// With auto-login on, a known Windows name at "/" is signed in with no form.
			Setting("AllowAutoLogin", "true");
			AssertHome(new Browser(@"CORP\alice").Go("/"), "alice");

			var question = Box(Text("LoginApplet", "UserAlreadyLogin", @"CORP\laptop7", "erin"), true);
			var shell = new Browser(@"CORP\erin").Go("/");
			Assert.Contains(question, shell.Html);
			// Declining the takeover on the auto-login path sends the view to the sign-in page.
			Assert.StartsWith("/Core/Login/LoginPage.aspx?", shell.Post("__MSGBOX=No").View);
			shell = new Browser(@"CORP\erin").Go("/");
			Assert.Contains(question, shell.Html);
			AssertHome(shell.Post("__MSGBOX=Yes"), "erin");

			// An unknown Windows name reaches the sign-in page with no message, while an anonymous
			// visitor is told auto-login failed.
			Assert.Contains("<span id=\"lblSecurityMsg\"></span>", SignInPage(@"CORP\nobody").Html);
			Assert.Contains(">" + Text("LoginApplet", "AutoLoginError") + "<", SignInPage().Html);
		}

		[Fact]
		public void InactivityWarningShowsItsMessage()
		{
			// The applet query value opens the named applet, whose view goes to its own page
			// carrying its instance id.
			var page = new Browser().Go("/?applet=Welririx.Login.InactivityMessageApplet");
			Assert.StartsWith("/Core/Login/InactivityMessage.aspx?instance=", page.View);
			Assert.Contains("<span id=\"lbInactivityMessage\">" + Text("InactivityMessageApplet", "inactivityMessage") + "</span>", page.Follow().Html);
		}
	}
}
