// Stand-in for the framework's access control (Welririx.Core.AccessControl): the user component, on
// App_Data/<database>.users, a line a user: name|password|windows name|last windows name|status. See README.
using System.Linq;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Core.AccessControl
{
	public static class AccessControl
	{
		public interface IAccessUser
		{
			string UserName { get; set; }
			Result Load();
			Result LoadByNTUserName(string windowsName);
			Result ComparePassword(string password, out bool passwordOkay);
			Result GetWindowsNameForValidUser(out string windowsName);
			Result Login(string windowsName, string sessionId, bool force);
			Result ValidatePasswordComplexity(string password);
			Result SetPassword(string password);
		}

		public static class ACErrorCodes
		{
			public const long AccountLockedOut = 1170001;
			public const long EmployeeNotActive = 1170002;
			public const long PasswordExpired = 1170003;
			public const long PasswordTooShort = 1170004;
			public const long PasswordNotMixedCase = 1170005;
			public const long PasswordNoNumbers = 1170006;
			public const long PasswordNoSpecialChars = 1170007;
			public const long PasswordNotUnique = 1170008;
		}

		internal static Result Error(long code) => new Result(code, ResultSeverity.Severity_User, "Access control error " + code);
	}

	public class AccessUser : AccessControl.IAccessUser, IReadOnlyComponent
	{
		readonly CDBProvider provider;
		string[] row;

		public AccessUser(CDBProvider provider) { this.provider = provider; }

		public string UserName { get; set; }
		public CDBProvider GetProvider() => provider;

		string FileName => provider.Name + ".users";
		string Password => row[1];
		string Status => row[4];

		Result Find(int column, string value)
		{
			row = ServerApplication.ReadRows(FileName).FirstOrDefault(r => r[column] == value);
			if (row == null)
				return Result.NoDataFound;
			UserName = row[0];
			return Result.Success;
		}

		public Result Load() => Find(0, UserName);

		public Result LoadByNTUserName(string windowsName) =>
			string.IsNullOrEmpty(windowsName) ? new Result(1170009, ResultSeverity.Severity_User, "No Windows name") : Find(2, windowsName);

		public Result ComparePassword(string password, out bool passwordOkay)
		{
			passwordOkay = false;
			if (Status == "Locked")
				return AccessControl.Error(AccessControl.ACErrorCodes.AccountLockedOut);
			passwordOkay = password == Password;
			if (passwordOkay && Status == "Inactive")
				return AccessControl.Error(AccessControl.ACErrorCodes.EmployeeNotActive);
			if (passwordOkay && Status == "Expired")
				return AccessControl.Error(AccessControl.ACErrorCodes.PasswordExpired);
			return Result.Success;
		}

		public Result GetWindowsNameForValidUser(out string windowsName)
		{
			windowsName = row[3];
			return Result.Success;
		}

		public Result Login(string windowsName, string sessionId, bool force)
		{
			row[3] = windowsName;
			return ServerApplication.WriteRow(FileName, row);
		}

		public Result ValidatePasswordComplexity(string password)
		{
			if (password.Length < ServerApplication.SysConfig.PasswordMinimumLength)
				return AccessControl.Error(AccessControl.ACErrorCodes.PasswordTooShort);
			if (!password.Any(char.IsUpper) || !password.Any(char.IsLower))
				return AccessControl.Error(AccessControl.ACErrorCodes.PasswordNotMixedCase);
			if (!password.Any(char.IsDigit))
				return AccessControl.Error(AccessControl.ACErrorCodes.PasswordNoNumbers);
			if (password.All(char.IsLetterOrDigit))
				return AccessControl.Error(AccessControl.ACErrorCodes.PasswordNoSpecialChars);
			if (password == Password)
				return AccessControl.Error(AccessControl.ACErrorCodes.PasswordNotUnique);
			return Result.Success;
		}

		public Result SetPassword(string password)
		{
			row[1] = password;
			row[4] = "Active";
			return ServerApplication.WriteRow(FileName, row);
		}
	}
}
