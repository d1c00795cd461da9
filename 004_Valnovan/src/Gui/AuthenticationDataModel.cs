using static Valnovan.Authentication;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Threading;
using static Valnovan.Util;
using static Valnovan.Util.Gui;

namespace Valnovan.Gui
{
    /// <summary>
    /// The model layer for AuthenticationWindow.cs
    /// </summary>
    internal class AuthenticationDataModel : GuiBase, IDisposable
    {
        #region Constructors
        /// <summary>
        /// Takes the WPF window's dispatcher; transaction property changes are later marshalled
        /// through it. The Forms context field stays null, and PostGuiInitialize picks the WPF
        /// branch whenever this dispatcher is non-null.
        /// </summary>
        public AuthenticationDataModel(Configuration newGuiConfiguration, Client newClient, UserIdentity newUserIdentity,
            ClientIpSource newSourceIp, PushParameters newPushInfo, string newServiceTrustToken, Dispatcher callerWindowDispatcher )
        {
            this.wpfCallerWindowDispatcher = callerWindowDispatcher;
            this.Initialize(newGuiConfiguration, newClient, newUserIdentity, newSourceIp, newPushInfo, newServiceTrustToken);
        }

        /// <summary>
        /// Forms counterpart of the WPF constructor. The dispatcher stays null, so
        /// PostGuiInitialize posts through this context instead, and it must not be null.
        /// </summary>
        public AuthenticationDataModel(Configuration newGuiConfiguration, Client newClient, UserIdentity newUserIdentity,
            ClientIpSource newSourceIp, PushParameters newPushInfo, string newServiceTrustToken, SynchronizationContext newCallerWindowSyncContext)
        {
            this.formsCallerWindowSyncContext = newCallerWindowSyncContext;
            this.Initialize(newGuiConfiguration, newClient, newUserIdentity, newSourceIp, newPushInfo, newServiceTrustToken);
        }

        /// <summary>
        /// Shared setup for both constructors. The transaction is built from the client field, so
        /// the client must be assigned first.
        /// </summary>
        private void Initialize(Configuration newGuiConfiguration, Client newClient, UserIdentity newUserIdentity,
            ClientIpSource newSourceIp, PushParameters newPushInfo, string newServiceTrustToken)
        {
            this.guiConfiguration = newGuiConfiguration;

            // no need for setters here because we're in the constructor ...
            this.property_client = newClient;
            // The lower-case client property reads property_client, which was assigned on the line
            // above; swapping these two lines would hand the transaction a null client.
            this.transaction = new AuthenticateTransaction(client, newUserIdentity, newSourceIp, newPushInfo, newServiceTrustToken);

            // A non-empty trust token starts with the remember option on. It is assigned to the
            // field directly, so no change notification is raised during construction.
            if (false == String.IsNullOrEmpty(newServiceTrustToken))
            {
                // If we have a service trust token, it's because the Forms code already determined that it was
                // a valid token so... don't need to ask the user again if they'd like to remember their
                // authentication.
                this.rememberAuthentication = true;
            }

            // Push the Selected Device cast
            this.selectedDevice = this.selectedDevice;

            // Wraps the live device collection once. Later adds to property_selectableDevices show
            // through this view, which must not be rebuilt or those adds would no longer reach
            // bindings already holding it.
            this.property_selectableDevicesReadOnly = new ReadOnlyObservableCollection<Device>(this.property_selectableDevices);
        }

        /// <summary>
        /// Clears state without raising notifications by writing fields directly, then disposes the
        /// transaction before the client it was created from. Calling it twice is harmless because
        /// both are nulled after disposal.
        /// </summary>
        public void Dispose()
        {
            this.property_selectedDevice = null;
            this.property_smsPasscodesSent = false;
            this.property_rememberAuthentication = false;
            this.property_enrollmentPortal = null;
            this.property_selectedMethod = AuthenticationMethod.Unrecognized;
            this.property_selectableDevices = null;
            this.property_selectableDevicesReadOnly = null;
            this.property_selectableDevicesBindingList = null;
            this.property_firstTransitionToWaitingForAuth = false;
            this.property_windowHandle = IntPtr.Zero;

            if (this.property_transaction != null)
            {
                this.property_transaction.Dispose();
                this.property_transaction = null;
            }

            if (this.property_client != null)
            {
                this.property_client.Dispose();
                this.property_client = null;
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Starts true so the first WaitingForAuthenticationRequest state fills the device list and
        /// may auto-start a push; later entries into that state skip both.
        /// </summary>
        private bool property_firstTransitionToWaitingForAuth = true;

        #endregion

        #region Properties

        public const string PropertyName_formsShowPasscodeAndHasExpectedSmsStartingNumber = "formsShowPasscodeAndHasExpectedSmsStartingNumber";
        public const string PropertyName_firstTransitionToWaitingForAuth = "firstTransitionToWaitingForAuth";
        public const string PropertyName_nextSmsPasscodeStartsWithMessage = "nextSmsPasscodeStartsWithMessage";
        public const string PropertyName_isValidWindowsSession = "isValidWindowsSession";
        public const string PropertyName_transaction = "transaction";
        public const string PropertyName_sourceIP = "sourceIP";
        public const string PropertyName_valnovanUserName = "valnovanUserName";
        public const string PropertyName_valnovanEnrollmentUrl = "valnovanEnrollmentUrl";
        public const string PropertyName_guiConfiguration = "guiConfiguration";
        public const string PropertyName_showMethodPush = "showMethodPush";
        public const string PropertyName_showMethodPhone = "showMethodPhone";
        public const string PropertyName_showMethodPasscode = "showMethodPasscode";
        public const string PropertyName_useMethodPush = "useMethodPush";
        public const string PropertyName_useMethodPhone = "useMethodPhone";
        public const string PropertyName_useMethodPasscode = "useMethodPasscode";
        public const string PropertyName_showSmsPasscodePrompt = "showSmsPasscodePrompt";
        public const string PropertyName_needHelpTooltip = "needHelpTooltip";
        public const string PropertyName_enrollmentPortal = "enrollmentPortal";
        public const string PropertyName_selectedMethod = "selectedMethod";
        public const string PropertyName_selectableDevices = "selectableDevices";
        public const string PropertyName_selectableDevicesBindingList = "selectableDevicesBindingList";
        public const string PropertyName_selectedDevice = "selectedDevice";
        public const string PropertyName_smsPasscodesSent = "smsPasscodesSent";
        public const string PropertyName_rememberAuthentication = "rememberAuthentication";
        public const string PropertyName_windowHandle = "windowHandle";
        public const string PropertyName_client = "client";

        /// <summary>
        /// Tracks if we should be showing the passcode prompt because the selected device supports sms passcodes
        /// AND it does not report the expected sms starting number, so the passcode box can't show that prefix.
        /// </summary>
        public bool formsShowPasscodeAndHasExpectedSmsStartingNumber
        {
            // True only when a device is selected, the SMS prompt applies and the device cannot
            // report its next passcode prefix. The null check must stay first, because later terms
            // dereference selectedDevice.
            get
            {
                return
                    this.selectedDevice != null && // no device selected yet
                    this.showSmsPasscodePrompt == true && // user not permitted to do bypass codes
                    this.selectedDevice.hasExpectedSmsPasscodeStartingNumber == false; // can't figure out how to make the passcode box show the prefix
            }
        }

        public bool firstTransitionToWaitingForAuth
        {
            get
            {
                return this.property_firstTransitionToWaitingForAuth;
            }
            set
            {
                this.ChangePropertyFieldAndNotifyStruct(ref this.property_firstTransitionToWaitingForAuth, value);
            }
        }

        /// <summary>
        /// Returns null with no device. The selectedDevice and smsPasscodesSent setters re-notify
        /// this property, because its text depends on both.
        /// </summary>
        public string nextSmsPasscodeStartsWithMessage
        {
            get
            {
                if (null != this.selectedDevice)
                {
                    return "Next SMS passcode starts with " + this.selectedDevice.expectedSmsPasscodeStartingNumber;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Validate whether or not the current user is actually local and interactive
        /// </summary>
        public bool isValidWindowsSession
        {
            // Local sessions are always valid. A remote session is valid only while its connection
            // state is in validRdConnectionStates; any other state is logged and reported as
            // false.
            get
            {
                bool result = true; // assume valid, fast fail to false

                if (RemoteDesktop.IsRemoteDesktopSession() == true)
                {
                    RemoteDesktop.WTS_CONNECTSTATE_CLASS currState = RemoteDesktop.GetCurrentConnectionState();
                    if (false == validRdConnectionStates.Contains(currState))
                    {   // bad state, cancel now and cleanup
                        Util.Logger.globalLogger.WriteLine("Detected invalid session state {0}, cancelling", currState);
                        result = false;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Makes the available authentication devices a non-settable value once the transaction is active.
        /// Prevents successful send attempts that the server would otherwise reject as "not in pending state."
        /// </summary>
        public AuthenticateTransaction transaction
        {
            get
            {
                return this.property_transaction;
            }
            [MethodImpl( MethodImplOptions.NoInlining )]
            private set
            {
                this.ChangePropertyFieldAndNotifyObject(ref this.property_transaction, value);
            }
        }

        public IPAddress sourceIP
        {
            get;
            private set;
        }

        public string valnovanUserName
        {
            get;
            private set;
        }

        public Uri valnovanEnrollmentUrl
        {
            get;
            private set;
        }

        public Configuration guiConfiguration
        {
            get;
            private set;
        }

        /// <summary>
        /// False while no device is selected; otherwise follows the device's push support.
        /// </summary>
        public bool showMethodPush
        {
            get
            {
                bool result = false;
                if (this.selectedDevice != null)
                {
                    result = this.selectedDevice.supportsPush;
                }

                return result;
            }
        }

        public bool showMethodPhone
        {
            get
            {
                bool result = false;
                if (this.selectedDevice != null)
                {
                    result = this.selectedDevice.supportsVoiceCall;
                }
                return result;
            }
        }

        public bool showMethodPasscode
        {
            get
            {
                // Always show passcode as an option because the user might have a phone on which they have
                // passcodes (generated by valnovan mobile toggle), or the user may know a bypass code.
                return true;
            }
        }

        public bool useMethodPush
        {
            get
            {
                return this.selectedMethod == AuthenticationMethod.Push;
            }

            // Any assignment, even false, selects Push, because radio buttons only send true. The
            // transaction factor is updated too so the request matches the UI; this needs
            // transaction to be non-null.
            set
            {
                this.selectedMethod = AuthenticationMethod.Push;
                this.NotifyPropertyChangedFromSetter();

                // CHROME-540 need to also update the transaction
                this.transaction.factor = this.selectedMethod;
            }
        }

        public bool useMethodPhone
        {
            get
            {
                return this.selectedMethod == AuthenticationMethod.Phone;
            }

            // Like useMethodPush: any assignment selects Phone and copies it to the transaction
            // factor.
            set
            {
                this.selectedMethod = AuthenticationMethod.Phone;
                this.NotifyPropertyChangedFromSetter();

                // CHROME-540 need to also update the transaction
                this.transaction.factor = this.selectedMethod;
            }
        }

        public bool useMethodPasscode
        {
            get
            {
                return this.selectedMethod == AuthenticationMethod.Passcode;
            }
            // Like useMethodPush: any assignment selects Passcode and copies it to the transaction
            // factor.
            set
            {
                this.selectedMethod = AuthenticationMethod.Passcode;
                this.NotifyPropertyChangedFromSetter();

                // CHROME-540 need to also update the transaction
                this.transaction.factor = this.selectedMethod;
            }
        }

        /// <summary>
        /// The SMS passcode does not allow the user to enter a passcode as a bypass code
        /// </summary>
        public bool showSmsPasscodePrompt
        {
            get
            {
                // business logic: we are going to deprecate Valnovan SMS as a feature in our UI, so this property
                // was put in simply to make that easy and centralized.  but its worthless at the moment
                // since we just always supply methods and let the server deny them as appropriately.

                bool result = false;
                // Needs a selected device, and it reads guiConfiguration, which must be set,
                // before the device's SMS support counts.
                if (this.showMethodPasscode == true && // otherwise should really be returning "true" not accessing showSmsPasscodePrompt
                    this.selectedDevice != null ) // can't fetch a status on the method without a selected device
                {
                    result = ( this.selectedDevice.supportsSms == true &&
                        this.guiConfiguration.passcodePermitOnlyValnovanBypass == false // not in valnovan bypass mode
                        );
                }

                return result;
            }
        }

        public string needHelpTooltip
        {
            get
            {
                // An empty or null custom tooltip falls back to the built-in text.
                if (String.IsNullOrEmpty(this.guiConfiguration.customHelpTooltip) == true)
                {
                    return "Guide to Two-Factor Authentication";
                }
                else
                {
                    return this.guiConfiguration.customHelpTooltip;
                }
            }
        }

        public Uri enrollmentPortal
        {
            get
            {
                return this.property_enrollmentPortal;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            {
                this.ChangePropertyFieldAndNotifyObject(ref this.property_enrollmentPortal, value);
            }
        }

        public AuthenticationMethod selectedMethod
        {
            get
            {
                return this.property_selectedMethod;
            }
            // The three useMethod notifications fire on every set, even an unchanged one, so bound
            // radio buttons resync after a setter wrote them.
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // ALWAYS notify, even if its not changing, because the radio buttons don't notice it.
                this.ChangePropertyFieldAndNotifyStruct(ref this.property_selectedMethod, value);
                this.NotifyPropertyChanged(PropertyName_useMethodPasscode);
                this.NotifyPropertyChanged(PropertyName_useMethodPhone);
                this.NotifyPropertyChanged(PropertyName_useMethodPush);
            }
        }

        public ReadOnlyObservableCollection<Device> selectableDevices
        {
            get
            {
                return this.property_selectableDevicesReadOnly;
            }
        }

        public BindingList<Device> selectableDevicesBindingList
        {
            get
            {
                return this.property_selectableDevicesBindingList;
            }
        }

        /// <summary>
        /// General note:  NEVER EVER EVER EVER set selectedDevice from the XAML bindings, doing so requires
        /// WAY more knowledge of the desired logic than the XAML can provide.  The unified
        /// AuthenticateTransaction provides access to in-order optional sms-passcode sending which
        /// requires knowing we should only send specific device behaviors like sms under a specific set
        /// of circumstances.  We don't want to put a bunch of that logic in the XAML, too, so the XAML binding
        /// isn't TwoWay and we keep direct control of selectedDevice from C#.
        /// </summary>
        public Device selectedDevice
        {
            get
            {
                return this.property_selectedDevice;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // save ability to detect method state now that "selectedDevice" will be changed
                // otherwise all these are already pointers to the now changed device.
                bool priorShowMethodPush = this.showMethodPush;
                // The prior values must be captured before the field changes, because these
                // getters read the current selectedDevice.
                bool priorShowMethodPhone = this.showMethodPhone;
                bool priorShowMethodPasscode = this.showMethodPasscode;
                bool priorShowSmsPasscodePrompt = this.showSmsPasscodePrompt;

                // allow this property to alert out before it is actually done for other variables backed by it
                bool notificationAboutValueChanged = this.ChangePropertyFieldAndNotifyObject(ref this.property_selectedDevice, value);

                if (this.selectedDevice != null)
                {
                    // Compared by reference with the shared placeholder. A null target id means
                    // the passcode is checked against all of the user's tokens.
                    if (this.selectedDevice == guiAllTokensDevice)
                    {
                        // For guiAllTokensDevice do not set the targetDeviceID, which means "validate the passcode
                        // against all of the user's tokens."
                        this.transaction.targetDeviceId = null;
                    }
                    else
                    {
                        // Requires transaction to exist. Setting a device before the transaction
                        // is built in Initialize would throw.
                        this.transaction.targetDeviceId = this.selectedDevice.deviceID;
                    }
                }

                // Update the dependent properties when the only valid value changes from one to another

                if (this.showMethodPush != priorShowMethodPush)
                {
                    this.NotifyPropertyChanged(PropertyName_showMethodPush);
                }
                if (this.showMethodPhone != priorShowMethodPhone)
                {
                    this.NotifyPropertyChanged(PropertyName_showMethodPhone);
                }
                if (this.showMethodPasscode != priorShowMethodPasscode)
                {
                    this.NotifyPropertyChanged(PropertyName_showMethodPasscode);
                }
                if (this.showSmsPasscodePrompt != priorShowSmsPasscodePrompt)
                {
                    this.NotifyPropertyChanged(PropertyName_showSmsPasscodePrompt);
                }

                // Update the selected method to the best available for the device
                if (this.selectedDevice != null)
                {
                    // if selectedMethod is not changing because the selectedDevice didn't change... don't alter it
                    if ( notificationAboutValueChanged == true )
                    {
                        // CHROME-540 Only pick a method automatically when the device actually changes, so an
                        // intentional selection isn't overridden when the overall device list changes.
                        if (this.selectedDevice.supportsPush)
                        {
                            // The method is chosen automatically only when the device really
                            // changed, in the order push, then phone, then passcode, so a
                            // reselected same device keeps the user's choice.
                            this.selectedMethod = AuthenticationMethod.Push;
                        }
                        else if (this.selectedDevice.supportsVoiceCall)
                        {
                            this.selectedMethod = AuthenticationMethod.Phone;
                        }
                        else
                        {
                            this.selectedMethod = AuthenticationMethod.Passcode;
                        }
                    }
                }
                else if (this.showMethodPasscode)
                {
                    // showMethodPasscode is always true, so clearing the device always falls back
                    // to Passcode.
                    this.selectedMethod = AuthenticationMethod.Passcode;
                }

                if (notificationAboutValueChanged == true)
                {
                    // this needs alerts when the device changes because it updates information related to the
                    // expected prefix of an SMS code for the new device being chosen.
                    this.NotifyPropertyChanged(PropertyName_nextSmsPasscodeStartsWithMessage);

                    // this requires an alert any time the set device selection event occurs as it is a dependent
                    // of a property that was just updated (which we used to only notify when it changed)
                    this.NotifyPropertyChanged(PropertyName_formsShowPasscodeAndHasExpectedSmsStartingNumber);

                    // reset the sms delivery status
                    this.smsPasscodesSent = false;
                }
            }
        }

        public bool smsPasscodesSent
        {
            get
            {
                return this.property_smsPasscodesSent;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // The dependent prefix message is notified only when the flag actually changes.
                if ( this.ChangePropertyFieldAndNotifyStruct(ref this.property_smsPasscodesSent, value) == true)
                {
                    this.NotifyPropertyChanged(PropertyName_nextSmsPasscodeStartsWithMessage);
                }
            }
        }

        public bool rememberAuthentication
        {
            get
            {
                return this.property_rememberAuthentication;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.ChangePropertyFieldAndNotifyStruct(ref this.property_rememberAuthentication, value);
            }
        }

        public IntPtr windowHandle
        {
            get
            {
                return this.property_windowHandle;
            }
            set
            {
                this.property_windowHandle = value;
            }
        }

        public Client client
        {
            get
            {
                return this.property_client;
            }
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// Placeholder entry standing in for all hardware tokens. It has no device id and is shared
        /// by every instance, so identity comparison against it is reliable.
        /// </summary>
        public static readonly Device guiAllTokensDevice = new Device(
            null,
            "Token",
            DeviceType.HardwareToken,
            false,
            false,
            false,
            true);

        private ObservableCollection<Device> property_selectableDevices = new ObservableCollection<Authentication.Device>();
        
        /// <summary>
        /// a READ ONLY collection exposed publically.  modification internally is still allowed
        /// too.  the previous pattern of adding event handlers could not cross thread boundaries
        /// in a poorly protected way (ie just using a separate Cross... wouldn't work)
        /// </summary>
        private ReadOnlyObservableCollection<Device> property_selectableDevicesReadOnly;

        /// <summary>
        /// Mirrors property_selectableDevices for Forms binding; both lists are always appended
        /// together and must stay in the same order.
        /// </summary>
        private BindingList<Device> property_selectableDevicesBindingList = new BindingList<Device>();

        private Dispatcher wpfCallerWindowDispatcher;
        private SynchronizationContext formsCallerWindowSyncContext;

        private Device property_selectedDevice;
        private bool property_smsPasscodesSent;
        private bool property_rememberAuthentication = false;
        private Uri property_enrollmentPortal;
        private Client property_client;
        private AuthenticateTransaction property_transaction;
        private AuthenticationMethod property_selectedMethod;
        private IntPtr property_windowHandle;
        
        /// <summary>
        /// Remote session states treated as usable; any state not listed makes
        /// isValidWindowsSession false.
        /// </summary>
        public static readonly RemoteDesktop.WTS_CONNECTSTATE_CLASS[] validRdConnectionStates =
            new RemoteDesktop.WTS_CONNECTSTATE_CLASS[] {
                RemoteDesktop.WTS_CONNECTSTATE_CLASS.WTSActive,
                RemoteDesktop.WTS_CONNECTSTATE_CLASS.WTSConnected,
                RemoteDesktop.WTS_CONNECTSTATE_CLASS.WTSConnectQuery,
                RemoteDesktop.WTS_CONNECTSTATE_CLASS.WTSIdle,
                RemoteDesktop.WTS_CONNECTSTATE_CLASS.WTSListen,
                RemoteDesktop.WTS_CONNECTSTATE_CLASS.WTSShadow   };

        #endregion

        #region Authentication Methods

        /// <summary>
        /// Must be called after all event handlers have been attached.
        /// 
        /// Forwards the transaction's property changes to the caller window's thread, either through the WPF
        /// dispatcher or the Forms SynchronizationContext.
        /// </summary>
        public void PostGuiInitialize()
        {
            // Handlers run on the transaction's thread, so each change is posted to the UI thread.
            // Calling this twice would attach a second handler and fill the device list twice.
            if ( this.wpfCallerWindowDispatcher != null )
            {
                this.transaction.PropertyChanged += (sender, e) =>
                {
                    this.wpfCallerWindowDispatcher.BeginInvoke(
                        new Action(( ) => this.WaitingForAuthenticationRequest_Initialize(sender, e)) );
                };
            }
            else
            {
                this.transaction.PropertyChanged += (sender, e) =>
                {
                    this.formsCallerWindowSyncContext.Post(
                        ( state ) => this.WaitingForAuthenticationRequest_Initialize(sender, e), null);
                };
            }
        }

        /// <summary>
        /// Callback for initializing the WaitingForAuthenticationRequest page after the list of devices have been
        /// received from the server.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WaitingForAuthenticationRequest_Initialize(object sender, PropertyChangedEventArgs e)
        {
            // Runs on the UI thread. It acts only when the state change lands on
            // WaitingForAuthenticationRequest; any other property change is ignored.
            if (e.PropertyName.Equals("state", StringComparison.CurrentCultureIgnoreCase) &&
                this.transaction.state == AuthenticateTransaction.State.WaitingForAuthenticationRequest)
            {
                if ( this.firstTransitionToWaitingForAuth == true )
                {
                    bool showAllTokens = false;

                    // The list of available devices is provided by the transaction
                    foreach (Device dev in transaction.availableDevices)
                    {
                        // Hardware tokens are not listed one by one; any number of them collapses
                        // into the single all-tokens entry, added once after the loop. With two
                        // tokens and a phone, the list holds the phone, then Token.
                        if ( dev.deviceType != DeviceType.HardwareToken )
                        {
                            this.property_selectableDevices.Add(dev);
                            this.property_selectableDevicesBindingList.Add(dev);    
                        }
                        else
                        {
                            showAllTokens = true;
                        }
                    }

                    if ( showAllTokens == true )
                    {
                        this.property_selectableDevices.Add(guiAllTokensDevice);
                        this.property_selectableDevicesBindingList.Add(guiAllTokensDevice);
                    }
                }

                // An unknown user, or one who cannot authenticate, cancels the transaction at
                // once. A known user with no selectable devices is left waiting without a
                // selection.
                if (transaction.knownUser == true )
                {
                    if (transaction.canAuthenticate)
                    {
                        if (selectableDevices.Count > 0)
                        {
                            // Selecting the first device picks its best method. Auto-push then
                            // needs autoPush configured and push or phone support on that device.
                            this.selectedDevice = this.selectableDevices[0];

                            if (transaction.canAuthenticate && this.firstTransitionToWaitingForAuth == true &&
                                transaction.canAuthenticate &&                                
                                this.selectableDevices.Count > 0 && 
                                guiConfiguration.autoPush &&
                                ( this.showMethodPush || this.showMethodPhone ) )
                            {
                                transaction.factor = AuthenticationMethod.Auto;
                                transaction.StartAuthentication();
                            }
                        }
                    }
                    else
                    {
                        transaction.Cancel();
                    }
                }
                else
                {
                    transaction.Cancel();
                }

                // Cleared after the first pass, so later returns to this state reselect the first
                // device but never re-add devices or auto-start again.
                this.firstTransitionToWaitingForAuth = false;
            }
        }
        #endregion
    }
}
