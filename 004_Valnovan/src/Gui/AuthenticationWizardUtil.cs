/*
 * Gives one authentication wizard window, either WPF or Windows Forms, its behaviour: button
 * handlers, error reporting, cancellation and closing. Each constructor keeps the window it is
 * given and subscribes to the shared transaction's PropertyChanged and NonResultFailure events,
 * marshalling each callback onto that window's UI thread. When the transaction's state reaches
 * Done, CloseWindowOnDone may show one error and then starts a short timer that calls HardCancel
 * to close the window. In a remote desktop session, OnWindowLoaded registers for session
 * notifications so that disconnect, logoff or end-of-session messages reach WindowMessageHook,
 * which also ends in HardCancel.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Linq;
using System.Windows;
using System.Windows.Forms;

using static Valnovan.Authentication;

namespace Valnovan.Gui
{
    /// <summary>
    /// Each instance serves one window. Every member branches on whichever window field is set, and
    /// the data model is reached through that window rather than stored here.
    /// </summary>
    class AuthenticationWizardUtil
    {
        /// <summary>
        /// Each constructor sets exactly one of these two fields, so the other stays null for the
        /// instance's lifetime; the null check on the WPF field picks the UI toolkit throughout.
        /// </summary>
        AuthenticationWizardWpf wizardWindowWpf;
        AuthenticationWizardForms wizardWindowForms;
        /// <summary>
        /// Set on the first Done state change so the error display and close timer in
        /// CloseWindowOnDone run once per instance.
        /// </summary>
        bool enteredDoneState;
        /// <summary>
        /// Close delays in milliseconds: 500 gives the user a moment to see the final state, and 50
        /// closes almost at once after a cancel.
        /// </summary>
        const int CloseDelay_Normal = 500;
        const int CloseDelay_Cancelled = 50;

        public AuthenticationWizardUtil(AuthenticationWizardWpf newWizardWindow)
        {
            // This must be assigned before the subscriptions below, because wizardDataModel
            // resolves through this field and throws while both window fields are null.
            wizardWindowWpf = newWizardWindow;

            wizardDataModel.transaction.PropertyChanged += new PropertyChangedEventHandler((sender, args) => {
                // BeginInvoke queues the handler on the window's dispatcher and returns at once,
                // so the transaction thread that raised the change is not held up.
                wizardWindowWpf.Dispatcher.BeginInvoke(new Action(() => CloseWindowOnDone(sender, args)));
            });

            wizardWindowWpf.Loaded += new RoutedEventHandler(wizardWindowWpf_Loaded);

            wizardDataModel.transaction.NonResultFailure += new AuthenticateTransaction.FailureOccurredHandler((failureException) => {
                // Dispatcher.Invoke is synchronous, so the transaction thread waits here until any
                // error box shown by the handler has been dismissed.
                wizardWindowWpf.Dispatcher.Invoke(new Action(() => Transaction_NonResultFailure(failureException)));
            });
        }

        public AuthenticationWizardUtil(AuthenticationWizardForms newWizardWindowForms)
        {
            // As with the WPF constructor, this field must be set before wizardDataModel is used
            // on the next line.
            wizardWindowForms = newWizardWindowForms;

            wizardDataModel.transaction.PropertyChanged += new PropertyChangedEventHandler((sender, args) => {
                // Control.BeginInvoke throws if the form's handle does not exist yet, so changes
                // raised before the handle is created, or after it is destroyed, are dropped.
                if (wizardWindowForms.IsHandleCreated)
                {
                    wizardWindowForms.BeginInvoke(new Action(() => CloseWindowOnDone(sender, args)));
                }
            });

            wizardWindowForms.Shown += new EventHandler(wizardWindowForms_Shown);

            wizardDataModel.transaction.NonResultFailure += new AuthenticateTransaction.FailureOccurredHandler((failureException) => {
                if (wizardWindowForms.IsHandleCreated)
                {
                    // Control.Invoke blocks the raising thread until the handler returns,
                    // including any modal error box it shows.
                    wizardWindowForms.Invoke(new Action(() => Transaction_NonResultFailure(failureException)));
                }
            });
        }

        /// <summary>
        /// Shows failures that do not produce an authentication result, but only when the
        /// configuration allows raw error text.
        /// </summary>
        private void Transaction_NonResultFailure(Exception failureException)
        {
            if (wizardDataModel.guiConfiguration.displayUntranslatedError)
            {
                DisplayError(failureException);
            }
        }

        public void Click_ManageDevices()
        {
            // A configured custom portal URL replaces the data model's portal. If both are null,
            // the click does nothing.
            Uri urlToVisit = wizardDataModel.enrollmentPortal;
            if (wizardDataModel.guiConfiguration.customEnrollmentPortalUrl != null)
            {
                urlToVisit = wizardDataModel.guiConfiguration.customEnrollmentPortalUrl;
            }

            if (urlToVisit != null)
            {
                StartBrowser(urlToVisit);
            }
        }

        /// <summary>
        /// Only the passcode factor is checked before StartAuthentication; every other factor
        /// starts at once. Any failed check shows one error box and leaves the transaction
        /// unstarted.
        /// </summary>
        public void Click_Login()
        {
            bool canLogin = true;

            // Validate the passcode matches certain rules
            if (wizardDataModel.transaction.factor == AuthenticationMethod.Passcode)
            {
                if (!String.IsNullOrWhiteSpace(wizardDataModel.transaction.passcode))
                {
                    if (wizardDataModel.guiConfiguration.passcodePermitOnlyValnovanBypass)
                    {
                        // The pattern is anchored at both ends, so only a string of exactly nine
                        // digits passes. For example, "123456" is rejected here with the
                        // bypass-only message.
                        System.Text.RegularExpressions.Regex valnovanBypassPattern = new System.Text.RegularExpressions.Regex(@"^\d\d\d\d\d\d\d\d\d$");
                        if (!valnovanBypassPattern.IsMatch(wizardDataModel.transaction.passcode))
                        {
                            canLogin = false;
                            DisplayError("Only Valnovan Bypass codes can be used with the Passcode authentication method. Please change the authentication method or enter a Valnovan Bypass code.", "Invalid Passcode");
                        }
                    }

                    if (canLogin)
                    {
                        if (wizardDataModel.guiConfiguration.guiErrorOnDisabledMobileOtp)
                        {
                            // The six-digit check applies only when no available device supports
                            // one-time passwords.
                            if (wizardDataModel.transaction.availableDevices.FirstOrDefault(x => x.supportsOneTimePassword) == null)
                            {
                                System.Text.RegularExpressions.Regex mobileOtpPattern = new System.Text.RegularExpressions.Regex(@"^\d\d\d\d\d\d$");
                                // Also anchored: "123456" matches and is refused, but a nine-digit
                                // "123456789" does not match and may proceed.
                                if (mobileOtpPattern.IsMatch(wizardDataModel.transaction.passcode))
                                {
                                    canLogin = false;
                                    DisplayError("Passcodes generated in the Valnovan Mobile app are disabled. Please use one of the following authentication methods: Valnovan Push, Phone call, SMS passcode, or hardware token.", "Mobile Passcodes Disabled");
                                }
                            }
                        }
                    }
                }
                else
                {
                    canLogin = false;
                    DisplayError("No passcode specified. Please enter a passcode.", "No Passcode");
                }
            }

            if (canLogin)
            {
                wizardDataModel.transaction.StartAuthentication();
            }
        }

        public void Click_RequestSmsPasscodes()
        {
            // The sent flag is set only when the request reports success, so a failed request
            // leaves the model's state unchanged.
            if (wizardDataModel.transaction.RequestSmsPasscodes())
            {
                wizardDataModel.smsPasscodesSent = true;
            }
        }

        public void Click_NeedHelp()
        {
            Uri urlToVisit = new Uri("http://guide.authvendor.example/prompt");
            // A set flag selects the custom URL even when that URL is null, and StartBrowser would
            // then fail on targetUrl.ToString().
            if (wizardDataModel.guiConfiguration.hasCustomHelpUrl)
            {
                urlToVisit = wizardDataModel.guiConfiguration.customHelpUrl;
            }

            StartBrowser(urlToVisit);
        }

        /// <summary>
        /// The window's close path: any transaction not yet Done is cancelled so it does not
        /// outlive the window.
        /// </summary>
        public void OnClose()
        {
            // If we're in the middle of authentication, cancel it first
            if ((wizardDataModel.transaction != null) && (wizardDataModel.transaction.state != AuthenticateTransaction.State.Done))
            {
                wizardDataModel.transaction.Cancel();
            }

            // Unregister for session notifications
            Util.RemoteDesktop.WTSUnregisterSessionNotification(wizardDataModel.windowHandle);
        }

        /// <summary>
        /// A first call on an unfinished transaction only asks it to cancel, and the window then
        /// closes through CloseWindowOnDone once the state reaches Done. A second call while it is
        /// still not Done closes the window directly, and a call after Done simply closes.
        /// </summary>
        public void Cancel()
        {
            Util.Logger.globalLogger.WriteLine("Cancelling...");

            if (wizardDataModel.transaction.state != AuthenticateTransaction.State.Done)
            {
                // Any subsequent calls to Cancel() should attempt to exit right away
                if (!wizardDataModel.transaction.cancelled)
                {
                    wizardDataModel.transaction.Cancel();
                }
                else
                {
                    if (wizardWindowWpf != null)
                    {
                        wizardWindowWpf.Close();
                    }
                    else
                    {
                        wizardWindowForms.Close();
                    }
                }
            }
            else
            {
                if (wizardWindowWpf != null)
                {
                    wizardWindowWpf.Close();
                }
                else
                {
                    wizardWindowForms.Close();
                }
            }
        }

        public void DisplayError(Exception errorToDisplay)
        {
            string errorMessage = GetErrorDescription(errorToDisplay);

            DisplayError(errorMessage);
        }

        /// <summary>
        /// Starts from a generic "Error of type {name} occurred: {message}" text and replaces it
        /// for known cases. A WebException with any other status, such as a timeout, keeps the
        /// generic text.
        /// </summary>
        public string GetErrorDescription(Exception errorToDescribe)
        {
            ValnovanMethodFailedException methodFailedException = errorToDescribe as ValnovanMethodFailedException;
            System.Net.WebException webException = errorToDescribe as System.Net.WebException;

            string errorMessage = string.Format("Error of type {0} occurred:  {1}", errorToDescribe.GetType().Name, errorToDescribe.Message);
            if (methodFailedException != null)
            {
                if (methodFailedException.methodErrorCode == 40102)  // 'Invalid Request (Signature is Invalid)'
                {
                    errorMessage = string.Format("The Valnovan security configuration is invalid. Either the API hostname \"{0}\" or integration key \"{1}\" are invalid.", wizardDataModel.client.configuration.apiHostname, wizardDataModel.client.configuration.integrationId);
                }
                else
                {
                    // The detail part is added only when the service returned non-blank detail
                    // text.
                    if (String.IsNullOrWhiteSpace(methodFailedException.methodErrorDetail))
                    {
                        errorMessage = String.Format("{0}. Error occured calling endpoint {1}.", methodFailedException.methodErrorMessage, methodFailedException.endpoint);
                    }
                    else
                    {
                        errorMessage = String.Format("{0}. Error occured calling endpoint {1}. Detail:  {2}.", methodFailedException.methodErrorMessage, methodFailedException.endpoint, methodFailedException.methodErrorDetail);
                    }
                }
            }
            else if (webException != null)
            {
                // A failed host-not-found test on the configured hostname and a plain DNS failure
                // give the same message.
                if (Authentication.CommunicationFailurePolicy_ByType.IsExceptionTestHostNotFound(webException, wizardDataModel.guiConfiguration.apiHostname) || webException.Status == System.Net.WebExceptionStatus.NameResolutionFailure)
                {
                    errorMessage = string.Format("Unable to resolve the API hostname \"{0}\"", wizardDataModel.client.configuration.apiHostname);
                }
                else if (webException.Status == System.Net.WebExceptionStatus.TrustFailure)
                {
                    // A TLS trust failure gets the same wording as an invalid signature, naming
                    // the hostname and integration key.
                    errorMessage = string.Format("The Valnovan security configuration is invalid. Either the API hostname \"{0}\" or integration key \"{1}\" are invalid.", wizardDataModel.client.configuration.apiHostname, wizardDataModel.client.configuration.integrationId);
                }
            }

            return errorMessage;
        }

        /// <summary>
        /// Reports a result set by the communication failure policy. The allow flag picks the
        /// caption and whether the user is told they are logged in. Network-type failures (DNS,
        /// host not found, or timeout) get a short message, and a null client IP address selects
        /// the "no Internet connection" wording. Every other failure appends the
        /// GetErrorDescription text.
        /// </summary>
        public void DisplayResultError()
        {
            bool networkFailure = Util.IsWebExceptionWithStatus(wizardDataModel.transaction.authenticationResult.failureException, System.Net.WebExceptionStatus.NameResolutionFailure);
            // The as-cast yields null for non-WebException failures, and that null is what
            // IsExceptionTestHostNotFound receives.
            bool nameNotResolved = Authentication.CommunicationFailurePolicy_ByType.IsExceptionTestHostNotFound(wizardDataModel.transaction.authenticationResult.failureException as System.Net.WebException, wizardDataModel.guiConfiguration.apiHostname);

            if (wizardDataModel.transaction.authenticationResult.allow)
            {
                string errorCaption = "Login Succeeded Without Two-Factor";
                string errorMessage;

                if (networkFailure || nameNotResolved || wizardDataModel.transaction.authenticationResult.failureException is System.TimeoutException)
                {
                    if (wizardDataModel.client.clientIpAddress != null)
                    {
                        errorMessage = string.Format("You are logged in, but you are not protected by two-factor authentication because we could not contact Valnovan Security. If your administrator asks, the API host is {0}.", wizardDataModel.guiConfiguration.apiHostname);
                    }
                    else
                    {
                        errorMessage = string.Format("You are logged in, but you are not protected by two-factor authentication because no Internet connection to Valnovan Security exists. If your administrator asks, the API host is {0}.", wizardDataModel.guiConfiguration.apiHostname);
                    }
                }
                else
                {
                    errorMessage = string.Format("You are logged in, but you are not protected by two-factor authentication because we could not contact Valnovan Security. If your administrator asks, the API host is {0} and the error is: {1}", wizardDataModel.guiConfiguration.apiHostname, GetErrorDescription(wizardDataModel.transaction.authenticationResult.failureException));
                }
                // On the allow branch, authentication still succeeded, but the user is warned that
                // no second factor was checked.
                DisplayError(errorMessage, errorCaption);
            }
            else
            {
                string errorCaption = "Login Problem";
                string errorMessage;

                if (networkFailure || nameNotResolved || wizardDataModel.transaction.authenticationResult.failureException is System.TimeoutException)
                {
                    if (wizardDataModel.client.clientIpAddress != null)
                    {
                        errorMessage = string.Format("We're unable to log you in because we could not contact Valnovan Security. If your administrator asks, the API host is {0}.", wizardDataModel.guiConfiguration.apiHostname);
                    }
                    else
                    {
                        errorMessage = string.Format("We're unable to log you in because no Internet connection to Valnovan Security exists. If your administrator asks, the API host is {0}.", wizardDataModel.guiConfiguration.apiHostname);
                    }
                }
                else
                {
                    errorMessage = string.Format("We're unable to log you in because we could not contact Valnovan Security. If your administrator asks, the API host is {0} and the error is: {1}", wizardDataModel.guiConfiguration.apiHostname, GetErrorDescription(wizardDataModel.transaction.authenticationResult.failureException));
                }

                DisplayError(errorMessage, errorCaption);
            }
        }

        /// <summary>
        /// Every error box goes through here. A configured postfix is added on a new line, the full
        /// text is logged, and then a modal box owned by the current window blocks the caller until
        /// it is dismissed.
        /// </summary>
        public void DisplayError(string errorMessage, string caption = null)
        {
            string message = errorMessage;
            // A null caption becomes "Error"; an empty string is kept as given.
            string captionToDisplay = (caption ?? "Error");

            if (!String.IsNullOrEmpty(wizardDataModel.guiConfiguration.errorPostfix))
            {
                message = String.Format("{0}\n{1}", errorMessage, wizardDataModel.guiConfiguration.errorPostfix);
            }

            Util.Logger.globalLogger.WriteLine("Error:  {0}", message);

            if (wizardWindowWpf != null)
            {
                System.Windows.MessageBox.Show(wizardWindowWpf, message, captionToDisplay, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if(wizardWindowForms != null)
            {
                System.Windows.Forms.MessageBox.Show(wizardWindowForms, message, captionToDisplay, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }
        }

        public void StartBrowser(Uri targetUrl)
        {
            try
            {
                // Passing the URL string to Process.Start asks the shell to open it with the
                // default handler.
                Process.Start(targetUrl.ToString());
            }
            catch (Exception e)
            {
                // Display the targetUrl in the Valnovan Prompt as a workaround
                string errorMessage = string.Format("An error {0} occured launching the web browser:  {1}. To manage your devices, open a web browser to {2}, posted to the clipboard.", e.GetType().Name, e.Message, targetUrl.ToString());
                string errorCaption = "Error Launching Web Browser";
                Util.Logger.globalLogger.WriteLine("Error:  {0}", errorMessage);
                // The URL goes on the clipboard before the error box opens so the user can paste
                // it while the box is showing.
                System.Windows.Clipboard.SetData(System.Windows.DataFormats.UnicodeText, targetUrl.ToString());
                DisplayError(errorMessage, errorCaption);
            }
        }

        /// <summary>
        /// Window procedure hook for session-change and shutdown messages. It always returns zero
        /// and never closes the window from inside the hook; it only queues HardCancel.
        /// </summary>
        public IntPtr WindowMessageHook(IntPtr windowHandle, int messageId, IntPtr wParam, IntPtr lParam, ref bool wasHandled)
        {
            wasHandled = false;

            bool cancel = false;

            if (messageId == Util.RemoteDesktop.WM_WTSSESSION_CHANGE)
            {
                // For this message, wParam holds the session change code and lParam holds the
                // session ID. The ID is read but not used further.
                Util.RemoteDesktop.WtsConsole connectState = (Util.RemoteDesktop.WtsConsole)wParam.ToInt32();
                int sessionId = lParam.ToInt32();

                if (connectState == Util.RemoteDesktop.WtsConsole.WTS_CONSOLE_DISCONNECT ||
                    connectState == Util.RemoteDesktop.WtsConsole.WTS_REMOTE_DISCONNECT ||
                    connectState == Util.RemoteDesktop.WtsConsole.WTS_SESSION_LOGOFF)
                {
                    Util.Logger.globalLogger.WriteLine("Received {0}, cancelling", connectState);
                    cancel = true;
                }
                else
                {
                    Util.Logger.globalLogger.WriteLine("Received WTS event {0}", connectState);
                }

                // Connect, lock and other session events are marked handled too; only the
                // disconnect and logoff codes trigger a cancel.
                wasHandled = true;
            }
            else
            if (messageId == Transacted.NativeMethods.WM_ENDSESSION)
            {
                Util.Logger.globalLogger.WriteLine("Received WM_ENDSESSION, cancelling");
                cancel = true;
                wasHandled = true;
            }
            else
            if (messageId == Transacted.NativeMethods.WM_QUIT)
            {
                Util.Logger.globalLogger.WriteLine("Received WM_QUIT, cancelling");
                cancel = true;
            }

            if (cancel)
            {
                // Cancel login request - console disconnected
                if (wizardWindowWpf != null)
                {
                    // BeginInvoke defers HardCancel until after the hook returns, so the window is
                    // not closed while it is still processing the message.
                    wizardWindowWpf.Dispatcher.BeginInvoke(new Action(() => { HardCancel(); }), new object[] { });
                }
                else
                {
                    wizardWindowForms.BeginInvoke(new Action(() => { HardCancel(); }));
                }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Cancels any unfinished transaction that has not already been cancelled, then closes the
        /// window unconditionally. This also runs after a normal Done, when the cancel step is
        /// skipped.
        /// </summary>
        public void HardCancel()
        {
            if ((wizardDataModel != null) && (wizardDataModel.transaction != null) && (wizardDataModel.transaction.state != AuthenticateTransaction.State.Done))
            {
                if (!wizardDataModel.transaction.cancelled)
                {
                    wizardDataModel.transaction.Cancel();
                }
            }

            if (wizardWindowWpf != null)
            {
                wizardWindowWpf.Close();
            }
            else
            {
                // A messagebox may be showing when authentication is inflight; press escape
                // to dismiss it so the window can close.
                Util.Gui.GuiThreadInfo guiInfo;
                Util.Gui.GetCurrentWindowInfo(out guiInfo);
                // Any active window other than the form itself is taken to be a message box, which
                // gets one Escape key press. SendWait returns only after the key has been
                // processed.
                if (guiInfo.activeWindowHandle != wizardWindowForms.Handle)
                {
                    Util.Logger.globalLogger.WriteLine("Dismissing messagebox to close authentication GUI");
                    System.Windows.Forms.SendKeys.SendWait("{Esc}");
                }

                wizardWindowForms.Close();
            }
        }

        /// <summary>
        /// Reacts only to a "state" change (compared case-insensitively) that leaves the
        /// transaction Done, and then shows at most one error before the delayed close.
        /// </summary>
        void CloseWindowOnDone(object sender, PropertyChangedEventArgs e)
        {
            if ((e.PropertyName.Equals("state", StringComparison.CurrentCultureIgnoreCase)) && (wizardDataModel.transaction.state == AuthenticateTransaction.State.Done))
            {
                // The transaction can raise several "state" changes after reaching Done, so this
                // flag makes the error display and close timer run only once; it is set before
                // any modal error box, which pumps messages, is shown.
                if (enteredDoneState)
                {
                    return;
                }
                enteredDoneState = true;

                // Without capabilities, no error is shown for a cancelled transaction. Otherwise a
                // failure-policy result uses the translated display, and any other failure shows
                // the raw exception.
                if (!wizardDataModel.transaction.gotCapabilities)
                {
                    if (!wizardDataModel.transaction.cancelled)
                    {
                        if (wizardDataModel.transaction.authenticationResult.setByRemotingFailurePolicy)
                        {
                            if (wizardDataModel.guiConfiguration.displayTranslatedError)
                            {
                                DisplayResultError();
                            }
                        }
                        else if (wizardDataModel.guiConfiguration.displayUntranslatedError)
                        {
                            DisplayError(wizardDataModel.transaction.authenticationResult.failureException);
                        }
                    }
                }
                else if (wizardDataModel.transaction.authenticationResult != null)
                {
                    // Check for '1/1 login' issue, i.e. unable to contact Valnovan Security but the failure open policy allowed authentication from succeeding
                    if (wizardDataModel.transaction.authenticationResult.setByRemotingFailurePolicy)
                    {
                        if (wizardDataModel.guiConfiguration.displayTranslatedError)
                        {
                            DisplayResultError();
                        }
                    }
                    else
                    {
                        // Check if in unknown/unenrolled state
                        // Also check if the user's account is disabled
                        if (!wizardDataModel.transaction.knownUser && !wizardDataModel.transaction.canBypass)
                        {
                            DisplayError("The Valnovan native Windows client does not currently support unknown users. Please see your administrator to enroll with Valnovan.", null);
                        }
                        else if (!wizardDataModel.transaction.canAuthenticate && !wizardDataModel.transaction.canBypass)
                        {
                            DisplayError("Your Valnovan account is disabled. Access denied.", "Access Denied");
                        }
                    }
                }

                // DisplayError calls above are modal, so the timer is created only after the user
                // dismisses any error box. For example, with no error and no cancel, HardCancel
                // runs about 500 ms after Done.
                if (wizardWindowWpf != null)
                {
                    // Give a brief time to show any error message strings
                    System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();

                    if (!wizardDataModel.transaction.cancelled)
                    {
                        timer.Interval = TimeSpan.FromMilliseconds(CloseDelay_Normal);
                    }
                    else
                    {
                        timer.Interval = TimeSpan.FromMilliseconds(CloseDelay_Cancelled);
                    }
                    
                    // Because the transaction is already Done, HardCancel skips its cancel step
                    // here and only closes the window.
                    timer.Tick += (source, args) =>
                    {
                        HardCancel();
                        timer.Stop();
                    };
                    timer.IsEnabled = true;
                }
                else
                {
                    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                    if (!wizardDataModel.transaction.cancelled)
                    {
                        timer.Interval = CloseDelay_Normal;
                    }
                    else
                    {
                        timer.Interval = CloseDelay_Cancelled;
                    }
                    timer.Tick += (source, args) =>
                    {
                        HardCancel();
                        timer.Stop();
                    };
                    // A Windows Forms timer raises Tick on the UI thread, so HardCancel can safely
                    // close the form.
                    timer.Enabled = true;
                }
            }
        }

        void wizardWindowWpf_Loaded(object sender, RoutedEventArgs e)
        {
            OnWindowLoaded();
        }

        void wizardWindowForms_Shown(object sender, EventArgs e)
        {
            OnWindowLoaded();
        }

        /// <summary>
        /// Shared by the WPF Loaded and Forms Shown events; outside a remote desktop session it
        /// only logs.
        /// </summary>
        private void OnWindowLoaded()
        {
            Util.Logger.globalLogger.WriteLine("AuthenticationWizard:  GUI ready");

            // WTSRegister requires an active window handle, so it must run at some point when such a window handle exists
            if (Util.RemoteDesktop.IsRemoteDesktopSession())
            {
                if (wizardWindowWpf != null)
                {
                    // Only the WPF path passes WindowMessageHook and records the window handle
                    // that OnClose later uses to unregister.
                    Util.RemoteDesktop.WTSRegisterCurrentSessionNotification(wizardWindowWpf, WindowMessageHook);
                    wizardDataModel.windowHandle =  Util.Gui.GetWindowHandle(wizardWindowWpf);
                }
                else
                {
                    Util.RemoteDesktop.WTSRegisterCurrentSessionNotification(wizardWindowForms);
                }

                // Dont attempt to auth via insecure connection, since it will just fail slowly
                Util.RemoteDesktop.WTS_CONNECTSTATE_CLASS consoleState = Util.RemoteDesktop.GetCurrentConnectionState();
                // Any connection state missing from the valid set closes the window at once,
                // before authentication is attempted.
                if (!AuthenticationDataModel.validRdConnectionStates.Contains(consoleState))
                {
                    Util.Logger.globalLogger.WriteLine("Detected invalid session state {0}, cancelling", consoleState);
                    HardCancel();
                }
            }
        }

        /// <summary>
        /// Resolves the data model through whichever window this instance was built for, and throws
        /// if neither is set.
        /// </summary>
        AuthenticationDataModel wizardDataModel
        {
            get
            {
                if (wizardWindowWpf != null)
                {
                    return wizardWindowWpf.dataModel;
                }
                else if (wizardWindowForms != null)
                {
                    return wizardWindowForms.dataModel;
                }
                else throw new Exception("No parent GUI!");
            }
        }
    }
}
