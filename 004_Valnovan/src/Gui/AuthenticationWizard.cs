/*
 * Shows the multifactor authentication wizard and returns its outcome as a ShowResult. The four
 * public entry points differ in two ways. One is how they choose the parent window: the thread's
 * active window or a handle the caller passes. The other is how they supply the user: a packed
 * username, or a username and domain to translate. All of them funnel into DoShow, which validates
 * the configuration, initializes a Client and resolves the username. It then runs either the WPF
 * or the Windows Forms wizard modally on the calling thread. Configuration, username and
 * initialization failures are logged and shown in a message box, and under a FailOpen fail policy
 * the result is marked as allowed.
 */
using System;
using System.Threading;
using static Valnovan.Authentication;
using System.Windows.Forms;
using System.ServiceProcess;
using Forms = System.Windows.Forms;

namespace Valnovan.Gui
{
	/// <summary>
	/// Engages the user in multifactor authentication when 2-factor is required.
	/// 
	/// Call ShowUseActiveWindowParent() if you can count on the active window being, say
	/// the LogonUi.  This is the case when the wizard is launched from the credential provider
	/// because the credential provider paints a modal background guaranteeing no 
	/// other windows are open.
	/// 
	/// Call Show() and pass a window handle if you are sure about the window to use as 
	/// a parent.  Or, null in a pinch.
	/// </summary>
	internal static class AuthenticationWizard
	{
		/// <summary>
		/// Uses whatever window is active on this thread as the parent, and passes the packed
		/// username straight through so DoShow skips username translation. Any exception, including
		/// the STA check below, is logged and returned in nonresultFailure instead of propagating.
		/// </summary>
		public static ShowResult ShowUseActiveWindowParent(Configuration newConfiguration,String packedUsername,ClientIpSource newSourceIp, PushParameters newPushInfo = null,string newServiceTrustToken = null)
		{
			var returnValue = new ShowResult();
			try
			{
				// WPF and Windows Forms windows need a single-threaded apartment; an MTA caller
				// gets a ThreadStateException, which the catch below turns into a returned
				// failure.
				if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
				{
					var guiThreadInfo = Util.Gui.GuiThreadInfo.Create();
					Util.Gui.GetCurrentWindowInfo(out guiThreadInfo);

					returnValue = DoShow(guiThreadInfo.activeWindowHandle, newConfiguration, null, null, packedUsername, newSourceIp, newPushInfo, newServiceTrustToken);
				}
				else throw new ThreadStateException("The current thread must be an STA thread to display the GUI.");
			}
			catch (Exception ex)
			{
				Util.Logger.globalLogger.WriteException(ex, null);
				returnValue.nonresultFailure = ex;
			}
			return returnValue;
		}

		/// <summary>
		/// Same as the overload above, except it passes username and domain with a null packed
		/// name, so DoShow derives the Valnovan username from them.
		/// </summary>
		public static ShowResult ShowUseActiveWindowParent(Configuration newConfiguration, String username, String domainName, ClientIpSource newSourceIp, PushParameters newPushInfo = null, string newServiceTrustToken = null)
		{
			var returnValue = new ShowResult();
			try
			{
				if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
				{
					var guiThreadInfo = Util.Gui.GuiThreadInfo.Create();
					Util.Gui.GetCurrentWindowInfo(out guiThreadInfo);

					returnValue = DoShow(guiThreadInfo.activeWindowHandle, newConfiguration, username, domainName, null, newSourceIp, newPushInfo, newServiceTrustToken);
				}
				else throw new ThreadStateException("The current thread must be an STA thread to display the GUI.");
			}
			catch (Exception ex)
			{
				Util.Logger.globalLogger.WriteException(ex, null);
				returnValue.nonresultFailure = ex;
			}
			return returnValue;
		}

		/// <summary>
		/// Unlike the active-window overloads, this does not catch exceptions coming out of DoShow.
		/// </summary>
		public static ShowResult Show(IntPtr parentWindowHandle, Configuration newConfiguration, String newPackedUsername, ClientIpSource newSourceIp, PushParameters newPushInfo = null, string newServiceTrustToken = null)
		{
			return DoShow(parentWindowHandle, newConfiguration, null, null, newPackedUsername, newSourceIp, newPushInfo, newServiceTrustToken);
		}

		public static ShowResult Show(IntPtr parentWindowHandle, Configuration newConfiguration, String username, String domainName, ClientIpSource newSourceIp, PushParameters newPushInfo = null, string newServiceTrustToken = null)
		{
			return DoShow(parentWindowHandle, newConfiguration, username, domainName, null, newSourceIp, newPushInfo, newServiceTrustToken);
		}


		/// <summary>
		/// A non-null valnovanUsername bypasses GetValnovanUsername; otherwise the specified
		/// username and domain are translated. The result is a default ShowResult filled in on
		/// failure, or one built from the wizard's data model once the dialog closes.
		/// </summary>
		private static ShowResult DoShow(IntPtr parentWindowHandle, Configuration newConfiguration, String specifiedUsername, String specifiedDomainname, String valnovanUsername, ClientIpSource newSourceIp, PushParameters newPushInfo, string newServiceTrustToken)
		{
			string errorMessage,configurationInvalidMessage;
			string iNeedAValnovanUsername = valnovanUsername;
			var returnValue = new ShowResult();
			Exception guiException = Util.NotYetInitialized;

			// An invalid configuration stops here before any client is created;
			// configurationInvalidMessage names the missing value and is embedded in the error
			// text.
			if (!newConfiguration.IsValid(out configurationInvalidMessage))
			{
				if (newConfiguration.failPolicy.Equals(Authentication.FailOpen)) returnValue.authenticationResult.allow = true;
				errorMessage = String.Format("The configuration value {0} was not specified or is missing. Unable to authenticate to Valnovan.", configurationInvalidMessage);
				Util.Logger.globalLogger.WriteLine("Error:  {0}", errorMessage);
				// DoNothrow runs the throwing lambda and hands back the exception as a value, so
				// nonresultFailure gets an exception object without unwinding this method.
				returnValue.nonresultFailure = Util.DoNothrow(() => { throw new ArgumentException(errorMessage); });
				// MessageBox needs an IWin32Window owner, so the raw handle is wrapped
				// temporarily; ReleaseHandle detaches the wrapper from the caller's window after
				// the box closes.
				NativeWindow guiParent = new NativeWindow();
				guiParent.AssignHandle(parentWindowHandle);
				MessageBox.Show(guiParent, errorMessage, "Error", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Error);
				guiParent.ReleaseHandle();
				return returnValue;
			}

			var client = new Authentication.Client();
			// A null result means Initialize completed without throwing; otherwise the exception
			// is reported in the else branch at the end.
			guiException = Util.DoNothrow(() => client.Initialize(newConfiguration));

			if (guiException == null)
			{
				// Only the username/domain overloads reach this; the translation depends on the
				// configuration's name format, domain type and missing-domain setting, which are
				// logged alongside it.
				if (iNeedAValnovanUsername == null)
				{
					iNeedAValnovanUsername = client.GetValnovanUsername(specifiedUsername, specifiedDomainname);
					Util.Logger.globalLogger.WriteLine("Valnovan username is {0} from {1}/{2} (Format {3}, domain name {4}, default to machine domain if unspecified {5})", iNeedAValnovanUsername, specifiedDomainname, specifiedUsername, newConfiguration.valnovanUserNameFormat, newConfiguration.valnovanDomainNameType, newConfiguration.valnovanTranslateMissingDomainToComputerDomain);
				}

				returnValue.valnovanUsername = iNeedAValnovanUsername;

				// An empty or whitespace name is reported as an Unrecognized authentication result
				// marked as set by the failure policy, not as a nonresult failure.
				if (String.IsNullOrWhiteSpace(iNeedAValnovanUsername))
				{
					returnValue.authenticationResult.failureException = Util.DoNothrow(() => { throw new ArgumentException("Username cannot be null"); });
					Util.Logger.globalLogger.WriteException(returnValue.authenticationResult.failureException, null);
					returnValue.authenticationResult.statusType = AuthenticationStatus.Unrecognized;
					returnValue.authenticationResult.setByRemotingFailurePolicy = true;
					if (newConfiguration.failPolicy.Equals(Authentication.FailOpen)) returnValue.authenticationResult.allow = true;
					errorMessage = "Unable to authenticate to Valnovan because no username was specified. Please specify a username and try again.";
					Util.Logger.globalLogger.WriteLine("Error:  {0}", errorMessage);
					Util.Gui.ShowMessageBoxOverActiveWindow(errorMessage, "Error", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Error, Forms.MessageBoxDefaultButton.Button1);
					Util.Logger.globalLogger.WriteLine("Parameters:  specifiedUsername={0}, specifiedDomainname={1}, valnovanUsername={2}", specifiedUsername, specifiedDomainname, valnovanUsername);
					return returnValue;
				}

				// GuiDisplayMode.New selects the WPF window; any other mode uses the Windows Forms
				// version.
				if (newConfiguration.displayMode == GuiDisplayMode.New)
				{
					using (var wizardWindow = new AuthenticationWizardWpf(newConfiguration, client, UserIdentity.CreateUsername(iNeedAValnovanUsername), newSourceIp, newPushInfo, newServiceTrustToken))
					{
						if (parentWindowHandle != IntPtr.Zero)
						{
							var helper = new System.Windows.Interop.WindowInteropHelper(wizardWindow);
							helper.Owner = parentWindowHandle;
						}

						guiException = Util.DoNothrow(() =>
						{ wizardWindow.ShowDialog(); });
						if (guiException != null) Util.Logger.globalLogger.WriteException(guiException, "Calling ShowDialog");

						// If ShowDialog threw, the window may still be on screen, so it is closed
						// before being disposed.
						if (wizardWindow.IsVisible)
						{
							Util.Logger.globalLogger.WriteLine("Force closing GUI");
							Util.DoNothrow(() => { wizardWindow.Close(); });
						}

						returnValue = new ShowResult(wizardWindow.dataModel, guiException);
					}
				}
				else // GuiDisplayMode.Compatible
				{
					Util.Logger.globalLogger.WriteLine("Using compatible GUI");
					using (var wizardWindow = new AuthenticationWizardForms(newConfiguration, client, UserIdentity.CreateUsername(iNeedAValnovanUsername), newSourceIp, newPushInfo, newServiceTrustToken))
					{
						Forms.IWin32Window parentWindowWrapper = null;
						if (parentWindowHandle != IntPtr.Zero)
						{
							parentWindowWrapper = new Util.Gui.FormsWindowHandleWrapper(parentWindowHandle);
						}
						// Without an owner, Application.Run with this context runs a message loop
						// that ends when MainForm closes; with an owner, ShowDialog supplies the
						// modal loop instead.
						Forms.ApplicationContext formsAppContext = new ApplicationContext();
						formsAppContext.MainForm = wizardWindow;

						guiException = Util.DoNothrow(() =>
													{
														if (parentWindowWrapper != null) wizardWindow.ShowDialog(parentWindowWrapper);
														else Forms.Application.Run(formsAppContext);
													});

						if (guiException != null) Util.Logger.globalLogger.WriteException(guiException, "Calling ShowDialog");

						if (wizardWindow.Visible)
						{
							Util.Logger.globalLogger.WriteLine("Force closing GUI");
							Util.DoNothrow(() => { wizardWindow.Close(); });
						}

						// Built inside the using block so the data model is captured before the
						// form's Dispose runs.
						returnValue = new ShowResult(wizardWindow.dataModel, guiException);
					}

				}
			}
			else
			{
				// guiException here is the exception from Client.Initialize; its type name and
				// message are shown to the user.
				errorMessage = String.Format("An unexpected error occured initializing Valnovan authentication. Error {0}:  {1}. Unable to authenticate.", guiException.GetType().Name, guiException.Message);
				Util.Logger.globalLogger.WriteLine("Error:  {0}", errorMessage);
				Util.Gui.ShowMessageBoxOverActiveWindow(errorMessage, "Error", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Error, Forms.MessageBoxDefaultButton.Button1);
				returnValue.nonresultFailure = Util.DoNothrow(() => { throw new ArgumentException(errorMessage); });
				if (newConfiguration.failPolicy.Equals(Authentication.FailOpen)) returnValue.authenticationResult.allow = true;
			}
			return returnValue;
		}

	}
}
