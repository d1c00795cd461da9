/*
 * Hosts the WPF version of the authentication wizard, bound to an AuthenticationDataModel that
 * drives an authentication transaction. The constructor wires up the data model and starts
 * fetching capabilities once the GUI is built. User actions such as login, cancel, device
 * management, SMS passcodes and help are handed to an AuthenticationWizardUtil. Status results
 * added to the transaction's update collection are appended to a scrolling text block, and closing
 * the window cancels a transaction that has not reached Done. Preload creates a throwaway instance
 * so the window type and its related assemblies are loaded ahead of use.
 */
using static Valnovan.Authentication;
using System;
using System.Windows;
using System.Collections.Specialized;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace Valnovan.Gui
{
	/// <summary>
	/// Interaction logic for AuthenticationWizardWpf.xaml
	/// </summary>
	internal partial class AuthenticationWizardWpf : Window, IDisposable
	{
		/// <summary>
		/// Public so the caller can build its ShowResult from it after the dialog closes; it is
		/// disposed together with the window.
		/// </summary>
		public AuthenticationDataModel dataModel;
		AuthenticationWizardUtil wizardUtil;
		
#region Initialize
		internal AuthenticationWizardWpf(Configuration newGuiConfiguration, Client newClient, UserIdentity newUserIdentity, ClientIpSource newSourceIp, PushParameters newPushInfo, String newServiceTrustToken)
		{
			// The window's Dispatcher is handed to the data model, tying it to this window's UI
			// thread.
			dataModel = new AuthenticationDataModel(newGuiConfiguration, newClient, newUserIdentity, newSourceIp, newPushInfo, newServiceTrustToken, Dispatcher);
			wizardUtil = new AuthenticationWizardUtil(this);
			
			// WPF trace logging goes to ValnovanWpf.log in the same folder as the main log file,
			// and only when both GUI debugging and logging are enabled.
			if (dataModel.guiConfiguration.debugGui && Util.Logger.globalLogger.enableLogging) Util.Gui.EnableWpfLogging(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Util.Logger.globalLogger.resolvedLogFilePathname), @"ValnovanWpf.log"));
			dataModel.transaction.authenticationStatusUpdates.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Transaction_AuthenticationStatusChanged);
			this.Closed += new EventHandler(delegate(object sender, EventArgs args) { wizardUtil.OnClose(); });
			// Set before InitializeComponent so the XAML bindings find the data model as elements
			// are created; PostGuiInitialize runs only after the named controls exist.
			this.DataContext = dataModel;

			if(dataModel.guiConfiguration.displayTopmost) Topmost = true;
			InitializeComponent();
			dataModel.PostGuiInitialize();

			// Outside a valid Windows session the wizard cancels immediately instead of starting
			// the capabilities request.
			if (dataModel.isValidWindowsSession)
			{
				dataModel.transaction.StartGetCapabilities();
			}
			else wizardUtil.HardCancel();
		}

		AuthenticationWizardWpf() { } // For invocation of dummy, to force loading assemblies.

		/// <summary>
		/// DoShow disposes the window through a using block after it has read dataModel.
		/// </summary>
		public void Dispose()
		{
			if (dataModel != null) dataModel.Dispose();
		}

		#region Preload
		/// <summary>
		/// NoOptimization and NoInlining keep the JIT from dropping or folding the throwaway calls
		/// below.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoOptimization | System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static void Preload()
		{
			// EnsureHandle creates the native window for the dummy instance without showing it;
			// each typeof lookup below loads the assembly that defines that type.
			var preloadForce = new WindowInteropHelper(new AuthenticationWizardWpf()); preloadForce.EnsureHandle();
			System.Reflection.Assembly.GetExecutingAssembly().GetReferencedAssemblies();
			System.Reflection.Assembly.GetAssembly(typeof(Authentication.AuthenticateTransaction)).GetReferencedAssemblies();
			System.Reflection.Assembly.GetAssembly(typeof(Authentication.Configuration)).GetReferencedAssemblies();
			System.Reflection.Assembly.GetAssembly(typeof(Authentication.Client)).GetReferencedAssemblies();
			System.Reflection.Assembly.GetAssembly(typeof(ClientBaseConfiguration)).GetReferencedAssemblies();
		}
		#endregion
#endregion

		#region Event Handlers
		private void Checked_Factor(object sender, RoutedEventArgs e)
		{
			var selection = sender as RadioButton;
			
			// Senders other than the three factor radio buttons leave the factor unchanged.
			if (selection == FactorRadioPush) dataModel.transaction.factor = AuthenticationMethod.Push;
			else if (selection == FactorRadioPhone) dataModel.transaction.factor = AuthenticationMethod.Phone;
			else if (selection == FactorRadioPasscode) dataModel.transaction.factor = AuthenticationMethod.Passcode;
		}

		
		/// <summary>
		/// Only Add, Reset and Remove are handled; other collection actions leave the text as it
		/// is.
		/// </summary>
		private void Transaction_AuthenticationStatusChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				/// Have to do it with actions like this, in order to not break if authentication status updates are cleared after the
				///	prompt process has finished.
				foreach (var status in e.NewItems)
				{
					var authenticationStatus = status as Authentication.AuthenticateResult;
					if (authenticationStatus != null)
					{
						// Each added result becomes a new line: with existing text A and a result
						// described as B, the block reads A, newline, B. A cancelled result
						// appends Cancelled. instead of its description.
						if (authenticationStatus.guiAuthenticationCancelled == false)
						{
							if (!String.IsNullOrWhiteSpace(StatusUpdateText.Text))
							{
								StatusUpdateText.Text = String.Format("{0}\n{1}",
									StatusUpdateText.Text, authenticationStatus.statusDescription);
							}
							else
							{
								StatusUpdateText.Text = authenticationStatus.statusDescription;
							}
						}
						else
						{
							if (String.IsNullOrEmpty(StatusUpdateText.Text))
								StatusUpdateText.Text = "Cancelled.";
							else
								StatusUpdateText.Text = String.Format("{0}\nCancelled.", StatusUpdateText.Text);
						}
						// Keeps the latest line visible as lines accumulate.
						StatusUpdateScroller.ScrollToBottom();
					}
				}				
			}
			else if (e.Action == NotifyCollectionChangedAction.Reset || e.Action == NotifyCollectionChangedAction.Remove)
			{
				/// Just clear the current status, if any, when/if the status updates are cleared.
				if (dataModel.transaction.authenticationStatusUpdates.Count == 0)
					StatusUpdateText.Text = null;
			}
		}

		private void Click_ManageDevices(object sender, RoutedEventArgs e)
		{
			wizardUtil.Click_ManageDevices();
		}

		private void Click_Login(object sender, RoutedEventArgs e)
		{
			wizardUtil.Click_Login();
		}

		private void Click_Cancel(object sender, RoutedEventArgs e)
		{
			wizardUtil.Cancel();
		}

		private void Click_RequestSmsPasscodes(object sender, RoutedEventArgs e)
		{
			wizardUtil.Click_RequestSmsPasscodes();
		}

		private void Click_NeedHelp(object sender, RoutedEventArgs e)
		{
			wizardUtil.Click_NeedHelp();
		}

		private void PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Escape takes the same cancel path as the Cancel button.
			if (e.Key == Key.Escape) wizardUtil.Cancel();
		}

		private void MouseLeftButtonDown_TitleBar(object sender, MouseButtonEventArgs e)
		{
			this.DragMove();
		}

		private void Click_PushLabel(object sender, MouseButtonEventArgs e)
		{
			// Clicking a factor's label checks its radio button, the same as clicking the button
			// itself.
			FactorRadioPush.IsChecked = true;
		}
		private void Click_PushPhone(object sender, MouseButtonEventArgs e)
		{
			FactorRadioPhone.IsChecked = true;
		}
		private void Click_PushPasscode(object sender, MouseButtonEventArgs e)
		{
			FactorRadioPasscode.IsChecked = true;
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			if (dataModel.transaction != null)
			{
				// Closing the window before the transaction reaches Done cancels it.
				if (dataModel.transaction.state != AuthenticateTransaction.State.Done)
				{
					dataModel.transaction.Cancel();
				}
			}

			// Removes the session-change notification registration for the window handle held by
			// the data model.
			Util.RemoteDesktop.WTSUnregisterSessionNotification(dataModel.windowHandle);
		}

		private void Focus_PasscodeBox(object sender, RoutedEventArgs e)
		{
			// Giving focus to the passcode box switches the selected method to Passcode.
			if (dataModel.selectedMethod != AuthenticationMethod.Passcode)
			{
				dataModel.selectedMethod = AuthenticationMethod.Passcode;
			}
		}
#endregion

	}
}
