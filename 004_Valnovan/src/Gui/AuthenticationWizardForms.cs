/*
 * Builds a fixed-size Windows Forms sign-in dialog in code and binds its controls to an
 * AuthenticationDataModel, while AuthenticationWizardUtil handles the button actions, the close
 * and window messages. The constructor creates the model with the thread's synchronization
 * context, wires the status handler and lays out the controls. It then either starts fetching
 * capabilities or hard-cancels when the session is not valid. Data flows mostly one way: bindings
 * copy model properties into the controls, and event handlers write the user's choices back to the
 * model and its transaction. Status updates added to the transaction appear as lines in a
 * read-only text box.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using static Valnovan.Authentication;

namespace Valnovan.Gui
{
	/// <summary>
	/// The compatible (Windows Forms) sign-in prompt, with the controls of AuthenticationWizardWpf.
	/// AuthenticationWizardUtil drives it as it does the WPF window.
	/// </summary>
	internal class AuthenticationWizardForms : Form
	{
		public AuthenticationDataModel dataModel;
		AuthenticationWizardUtil wizardUtil;
		TextBox statusUpdateText;
		/// <summary>
		/// One converter instance formats every device item in the drop-down.
		/// </summary>
		readonly DeviceToNameConverter deviceNames = new DeviceToNameConverter();

		internal AuthenticationWizardForms(Configuration newGuiConfiguration, Client newClient, UserIdentity newUserIdentity, ClientIpSource newSourceIp, PushParameters newPushInfo, String newServiceTrustToken)
		{
			// The form's context is passed in so the data model can post transaction updates back
			// to this thread.
			dataModel = new AuthenticationDataModel(newGuiConfiguration, newClient, newUserIdentity, newSourceIp, newPushInfo, newServiceTrustToken, SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext());
			wizardUtil = new AuthenticationWizardUtil(this);
			// The handler is attached before capabilities are fetched, so no status update is
			// missed.
			dataModel.transaction.authenticationStatusUpdates.CollectionChanged += Transaction_AuthenticationStatusChanged;
			// OnClose runs whichever way the form closes.
			this.FormClosed += (sender, args) => wizardUtil.OnClose();

			Text = "Valnovan Security";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			// KeyPreview lets the form's KeyDown see Escape before the focused control does.
			KeyPreview = true;
			TopMost = dataModel.guiConfiguration.displayTopmost;
			InitializeControls();
			dataModel.PostGuiInitialize();

			// Outside a valid Windows session no transaction starts, and the prompt is cancelled
			// at once.
			if (dataModel.isValidWindowsSession)
			{
				dataModel.transaction.StartGetCapabilities();
			}
			else wizardUtil.HardCancel();
		}

		private void InitializeControls()
		{
			ToolTip tips = new ToolTip();
			// Factor choices sit in column 0, and their inputs and commands sit in column 1, row
			// by row.
			TableLayoutPanel grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(8) };

			Button needHelp = NewButton("Need help?", (s, e) => wizardUtil.Click_NeedHelp());
			tips.SetToolTip(needHelp, dataModel.needHelpTooltip);
			grid.Controls.Add(needHelp, 1, 0);

			ComboBox devices = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240, DataSource = dataModel.selectableDevicesBindingList };
			devices.Format += (s, e) => e.Value = deviceNames.Convert(e.ListItem, typeof(string), null, CultureInfo.CurrentCulture);
			// Never makes this binding read-only toward the model. The handler below writes the
			// choice back and skips the null item seen while the list is empty.
			devices.DataBindings.Add("SelectedItem", dataModel, "selectedDevice", false, DataSourceUpdateMode.Never);
			devices.SelectedIndexChanged += (s, e) => { if (devices.SelectedItem != null) dataModel.selectedDevice = (Device)devices.SelectedItem; };
			grid.Controls.Add(devices, 1, 1);

			RadioButton push = NewFactor("Push", AuthenticationMethod.Push, "useMethodPush", "showMethodPush");
			tips.SetToolTip(push, Properties.Resources.Tooltip_Push);
			grid.Controls.Add(push, 0, 2);
			RadioButton phone = NewFactor("Phone call", AuthenticationMethod.Phone, "useMethodPhone", "showMethodPhone");
			tips.SetToolTip(phone, Properties.Resources.Tooltip_Phone);
			grid.Controls.Add(phone, 0, 3);
			RadioButton passcode = NewFactor("Passcode", AuthenticationMethod.Passcode, "useMethodPasscode", "showMethodPasscode");
			tips.SetToolTip(passcode, Properties.Resources.Tooltip_Passcode);
			grid.Controls.Add(passcode, 0, 4);

			// Typing in the passcode box selects the passcode method, as focusing it does in the
			// WPF window.
			TextBox passcodeBox = new TextBox { Width = 120 };
			// The method changes only when another one was selected.
			passcodeBox.Enter += (s, e) => { if (dataModel.selectedMethod != AuthenticationMethod.Passcode) dataModel.useMethodPasscode = true; };
			// Each keystroke updates the transaction's passcode, so it is current whenever Log in
			// is clicked.
			passcodeBox.TextChanged += (s, e) => dataModel.transaction.passcode = passcodeBox.Text;
			Button requestSms = NewButton("Text me new codes", (s, e) => wizardUtil.Click_RequestSmsPasscodes());
			requestSms.DataBindings.Add("Visible", dataModel, "showSmsPasscodePrompt", false, DataSourceUpdateMode.Never);
			FlowLayoutPanel passcodeRow = new FlowLayoutPanel { AutoSize = true };
			passcodeRow.Controls.AddRange(new Control[] { passcodeBox, requestSms });
			grid.Controls.Add(passcodeRow, 1, 4);

			grid.Controls.Add(NewButton("Manage devices", (s, e) => wizardUtil.Click_ManageDevices()), 1, 5);

			// This box exists only when the configuration permits it, and its binding is the only
			// one here that writes back to the model, on every change.
			if (dataModel.guiConfiguration.permitRememberAuthentication)
			{
				CheckBox remember = new CheckBox { Text = "Remember me", AutoSize = true };
				remember.DataBindings.Add("Checked", dataModel, "rememberAuthentication", false, DataSourceUpdateMode.OnPropertyChanged);
				tips.SetToolTip(remember, Properties.Resources.Tooltip_RememberAuth);
				grid.Controls.Add(remember, 1, 6);
			}

			Button login = NewButton("Log in", (s, e) => wizardUtil.Click_Login());
			// Enter clicks Log in, and Escape reaches Cancel through the KeyDown handler below.
			AcceptButton = login;
			FlowLayoutPanel commands = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right };
			commands.Controls.AddRange(new Control[] { login, NewButton("Cancel", (s, e) => wizardUtil.Cancel()) });
			grid.Controls.Add(commands, 1, 7);

			statusUpdateText = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Height = 60, Dock = DockStyle.Fill };
			grid.Controls.Add(statusUpdateText, 0, 8);
			grid.SetColumnSpan(statusUpdateText, 2);

			Controls.Add(grid);
			KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) wizardUtil.Cancel(); };
		}

		private static Button NewButton(string text, EventHandler click)
		{
			Button button = new Button { Text = text, AutoSize = true };
			button.Click += click;
			return button;
		}

		/// <summary>
		/// A factor choice that follows the data model's selected method; checking it selects that
		/// factor for the transaction.
		/// </summary>
		private RadioButton NewFactor(string text, AuthenticationMethod factor, string useProperty, string showProperty)
		{
			RadioButton choice = new RadioButton { Text = text, AutoSize = true };
			// Checked follows useProperty one way; CheckedChanged does the writing, to both the
			// model's selected method and the transaction's factor.
			choice.DataBindings.Add("Checked", dataModel, useProperty, false, DataSourceUpdateMode.Never);
			choice.DataBindings.Add("Visible", dataModel, showProperty, false, DataSourceUpdateMode.Never);
			choice.CheckedChanged += (s, e) =>
			{
				// Only a change to a different factor is written, so a check that merely reflects
				// the current method writes nothing.
				if (choice.Checked && dataModel.selectedMethod != factor)
				{
					dataModel.selectedMethod = factor;
					dataModel.transaction.factor = factor;
				}
			};
			return choice;
		}

		/// <summary>
		/// Each added update is one line in the status box; a cancelled one reads "Cancelled.".
		/// </summary>
		private void Transaction_AuthenticationStatusChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				// Items that are not AuthenticateResult are skipped; updates "A" then "B" give the
				// text "A", a newline, then "B", scrolled to the end.
				foreach (var status in e.NewItems)
				{
					var authenticationStatus = status as AuthenticateResult;
					if (authenticationStatus != null)
					{
						string line = authenticationStatus.guiAuthenticationCancelled ? "Cancelled." : authenticationStatus.statusDescription;
						statusUpdateText.Text = String.IsNullOrWhiteSpace(statusUpdateText.Text) ? line : statusUpdateText.Text + Environment.NewLine + line;
						statusUpdateText.SelectionStart = statusUpdateText.TextLength;
						statusUpdateText.ScrollToCaret();
					}
				}
			}
			else if (dataModel.transaction.authenticationStatusUpdates.Count == 0)
			{
				// Other actions, such as a remove or reset, clear the box only when no updates
				// remain, so removing one of several leaves the text as it was.
				statusUpdateText.Text = null;
			}
		}

		/// <summary>
		/// Session messages reach AuthenticationWizardUtil's hook from here.
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			bool handled = false;
			// wizardUtil is null until the constructor sets it, so any earlier message goes
			// straight to the default handling.
			if (wizardUtil != null)
			{
				wizardUtil.WindowMessageHook(m.HWnd, m.Msg, m.WParam, m.LParam, ref handled);
			}
			// A message that the hook marks handled is not passed on to the default window
			// procedure.
			if (!handled)
			{
				base.WndProc(ref m);
			}
		}

		protected override void Dispose(bool disposing)
		{
			// The model is disposed only on an explicit Dispose, not on the finalizer path.
			if (disposing && dataModel != null)
			{
				dataModel.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
