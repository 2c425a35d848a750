/*
 * Child applet that LoginApplet calls, with PasswordChanged as its callback, when a login succeeds
 * with an expired password. It opens PasswordExpired.aspx as a 300 by 186 modal. OnOk requires
 * both entries to be non-null and equal. It then checks complexity for CurrentUser, showing a
 * localized message on ebNew1 for known failure codes. Otherwise it sets the password and closes
 * the modal.
 */
using System;

using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.UI.Web;
using Welririx.UI.Web.Controls;
using Welririx.UI.Web.Events;

namespace Welririx.Login
{
	/// <summary>
	/// Summary description for PasswordExpired.
	/// </summary>
	public class PasswordExpiredApplet : ChildVisualApplet
	{
		#region Overrides
		protected override string PageUrl
		{
			get { return this.PagePath + "/PasswordExpired.aspx"; }
		}

		/// <summary>
		/// Custom inits
		/// </summary>
		/// <returns></returns>
		public override Result InitView()
		{
			return OpenModalWindow(this.PageUrl,300,186, "Password Expired");
		}
		#endregion

		public PasswordExpiredApplet() 
		{
		}
		 
		public Result OnOk()
		{
			Result	retVal = Result.Success;
			string  message = null;

			string password1 = (string)GetControlValueContaining("ebNew1");
			string password2 = (string)GetControlValueContaining("ebNew2");
			// A null in either box, or any mismatch, skips validation and shows the
			// ConfirmPassword message instead.
			if ((password1 != null) && (password2 != null) && (password1.CompareTo(password2) == 0))
			{
				retVal = CurrentUser.ValidatePasswordComplexity(password1);
				if (retVal.IsSuccess == false)
				{
					string errorCode = null;
					// Codes outside these five leave errorCode null, so the failure result is
					// returned unchanged.
					switch (retVal.Code)
					{
						case AccessControl.ACErrorCodes.PasswordTooShort:
							errorCode = "PasswordTooShort";
							break;
			 
						case AccessControl.ACErrorCodes.PasswordNotMixedCase:
							errorCode = "PasswordNotMixedCase";
							break;
			 
						case AccessControl.ACErrorCodes.PasswordNoSpecialChars:
							errorCode = "PasswordNoSpecialCharacter";
							break;
			 
						case AccessControl.ACErrorCodes.PasswordNoNumbers:
							errorCode = "PasswordNoNumeric";
							break;
			 
						case AccessControl.ACErrorCodes.PasswordNotUnique:
							errorCode = "PasswordNotUnique";
							break;
			 
					}
			 
					if (errorCode != null)
					{
						if (errorCode == "PasswordTooShort")
						{
							// Only the too-short message gets an argument: the configured minimum
							// length, so a minimum of 8 is passed as "8".
							message = ServerApplication.Strings.LoadLocalString(errorCode, this, ServerApplication.SysConfig.PasswordMinimumLength.ToString());
						}
						else
						{
							ServerApplication.Strings.LoadLocalString(ref message, this, errorCode);
						}
						SetValidationMessage("ebNew1", message);
			 
						// Resetting to success means a rejected password is not reported as a
						// failure; the user sees the message and can try again.
						retVal = Result.Success;
					}
				}
				else if (retVal.IsSuccess)
				{
					retVal = CurrentUser.SetPassword(password1);
					if (retVal.IsSuccess)
					{
						message = ServerApplication.Strings.LoadLocalString("PasswordChanged");
						message = ServerApplication.Strings.LoadLocalString(message, this);
                       CloseModalView(true, true);
					}
			 
				}
			}
			else
			{
				ServerApplication.Strings.LoadLocalString(ref message, this, "ConfirmPassword");
				Page.AddCommand(new CmdSetValidationMsg("ebNew1", message));
			}
			return retVal;
		}
	}
}
