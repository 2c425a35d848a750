// Stand-in for the framework's core services (Welririx.Core and its namespaces): results, the server
// application with its strings and settings, preferences and the security context. See README.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Resources;
using System.Security.Principal;
using System.Threading;
using System.Web;
using Welririx.Core.AccessControl;
using Welririx.Core.ConfigurationNew.Derived.Welririx8;
using Welririx.Core.Data;

namespace Welririx.Core
{
	public enum ResultSeverity { Severity_Success, Severity_User, Severity_Stop }

	public class Result
	{
		public static readonly Result Success = new Result(0, ResultSeverity.Severity_Success, "");
		/// <summary>A success that reports no data.</summary>
		public static readonly Result NoDataFound = new Result(100, ResultSeverity.Severity_Success, "No data found");

		public Result(long code, ResultSeverity severity, string message)
		{
			Code = code;
			Severity = severity;
			Message = message;
		}

		public long Code { get; }
		public ResultSeverity Severity { get; }
		public string Message { get; }
		public bool IsSuccess => Severity == ResultSeverity.Severity_Success;
		public bool HasFailed => !IsSuccess;
		public bool IsNoDataFound => Code == NoDataFound.Code;

		/// <summary>The more severe of the two; the right one on a tie or when the left is null.</summary>
		public static Result operator +(Result a, Result b) => a == null || b.Severity >= a.Severity ? b : a;
	}

	public class ResultException : Exception
	{
		public ResultException(Result result) : base(result.Message) { }
	}

	public static class ServerApplication
	{
		public static LocalStrings Strings { get; } = new LocalStrings();
		public static SystemConfig SysConfig => new SystemConfig();

		internal static string DataPath(string file) => Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", file);

		/// <summary>The lines of an App_Data file, split at '|'.</summary>
		internal static List<string[]> ReadRows(string file) => File.ReadAllLines(DataPath(file)).Select(l => l.Split('|')).ToList();

		/// <summary>Writes the row in place of the one with the same first field, or adds it.</summary>
		internal static Result WriteRow(string file, string[] row)
		{
			var rows = ReadRows(file);
			int index = rows.FindIndex(r => r[0] == row[0]);
			if (index < 0)
				rows.Add(row);
			else
				rows[index] = row;
			File.WriteAllLines(DataPath(file), rows.Select(r => string.Join("|", r)));
			return Result.Success;
		}

		/// <summary>One database for each App_Data/&lt;name&gt;.users, sorted by name.</summary>
		public static StringCollection GetLoadedProviderMonikers()
		{
			var monikers = new StringCollection();
			monikers.AddRange(Directory.GetFiles(DataPath(""), "*.users").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.Ordinal).ToArray());
			return monikers;
		}

		public static Result GetProvider(string name, out CDBProvider provider)
		{
			provider = GetLoadedProviderMonikers().Contains(name) ? new CDBProvider(name) : null;
			return provider != null ? Result.Success : new Result(1100001, ResultSeverity.Severity_Stop, "Database not loaded: " + name);
		}

		public static Result NewUserComponent(CDBProvider provider, out AccessControl.AccessControl.IAccessUser user)
		{
			user = new AccessUser(provider);
			return Result.Success;
		}
	}

	public class LocalStrings
	{
		/// <summary>The string named key from the resources of the applet's type, formatted with the
		/// arguments; with no applet, or no such string, the key itself.</summary>
		public string LoadLocalString(string key, object applet = null, params object[] args)
		{
			string text = applet == null ? null : new ResourceManager(applet.GetType()).GetString(key);
			return text == null ? key : args.Length == 0 ? text : string.Format(text, args);
		}

		public void LoadLocalString(ref string text, object applet, string key)
		{
			text = LoadLocalString(key, applet);
		}
	}

	/// <summary>The settings in App_Data/settings (key=value lines), read at each use. The stand-in keeps
	/// them all in this one object, so Config and RuntimeFlags are the object itself.</summary>
	public class SystemConfig
	{
		readonly Dictionary<string, string> settings = File.ReadAllLines(ServerApplication.DataPath("settings"))
			.Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0].Trim(), p => p[1].Trim());

		public SystemConfig Config => this;
		public SystemConfig RuntimeFlags => this;
		public bool AllowAutoLogin => bool.Parse(settings["AllowAutoLogin"]);
		public bool PrepopulateLoginFields => bool.Parse(settings["PrepopulateLoginFields"]);
		public int PasswordMinimumLength => int.Parse(settings["PasswordMinimumLength"]);
		public Welririx8Config.RuntimeModes RuntimeMode => (Welririx8Config.RuntimeModes)Enum.Parse(typeof(Welririx8Config.RuntimeModes), settings["RuntimeMode"]);
	}
}

namespace Welririx.Core.ConfigurationNew.Derived.Welririx8
{
	public static class Welririx8Config
	{
		public enum RuntimeModes { Standard, Legacy }
	}
}

namespace Welririx.Core.Data
{
	public class CDBProvider
	{
		public CDBProvider(string name) { Name = name; }
		public string Name { get; }
	}
}

namespace Welririx.Core.Business
{
	public interface IReadOnlyComponent
	{
		CDBProvider GetProvider();
	}
}

namespace Welririx.Core.Security
{
	public static class UserSecurityService
	{
		public static void EnterUserSecurityContext(AccessControl.AccessControl.IAccessUser user)
		{
			Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(user.UserName), new string[0]);
		}
	}
}

namespace Welririx.Core.Prefs
{
	/// <summary>The visitor's preferred database and login, a line each in App_Data/preferences:
	/// windows name|database|login.</summary>
	public class WindowsPrincipalPreferences
	{
		readonly string windowsName = UI.Web.Identity.CurrentUser;

		public static WindowsPrincipalPreferences CurrentPrincipalPreferences
		{
			get
			{
				var preferences = new WindowsPrincipalPreferences();
				var row = ServerApplication.ReadRows("preferences").FirstOrDefault(r => r[0] == preferences.windowsName);
				if (row != null)
				{
					preferences.PreferredDataProvider = row[1];
					preferences.PreferredLogin = row[2];
				}
				return preferences;
			}
		}

		public string PreferredDataProvider { get; set; }
		public string PreferredLogin { get; set; }

		public Result Save() => ServerApplication.WriteRow("preferences", new[] { windowsName, PreferredDataProvider, PreferredLogin });
	}
}
