/*
 * Runs a WPF test window that collects authentication settings, launches the authentication wizard
 * with them and reports the outcome. Bound properties store their values in backing fields and
 * raise PropertyChanged; the URL strings and fail-mode flags also write into a shared
 * Configuration object, which the button handler passes to the wizard together with the username,
 * source IP, push parameters and trust token. After the wizard returns, the handler builds a text
 * summary, copies it to the clipboard and shows it. That Configuration can be saved to or loaded
 * from the clipboard as DataContract text, or the registry, and loading it re-raises notifications
 * for the fail-mode flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace Valnovan.Gui
{
    internal partial class AuthenticationTestHarness : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the notifying properties below; the bindings read them through those
        /// properties.
        /// </summary>
        private string property_valnovanUsername;
        private string property_sourceIpString;
        private string property_serviceTrustToken;
        private string property_customEnrollmentPortalUrlString;
        private string property_customHelpUrlString;
        private Configuration property_guiConfig = new Configuration();

        /// <summary>
        /// Per-user registry location used by the registry load and save handlers.
        /// </summary>
        public const string RegistryKey_Settings = @"HKEY_CURRENT_USER\SOFTWARE\Valnovan Security\TestHarness";

        public AuthenticationTestHarness()
        {
            // The logger is not set up here; ShowTestHarness does that before it constructs the
            // window.
            this.guiConfig = new Configuration();
            this.guiConfig.agentString = "CsharpTestHarness";

            // Push parameters and push info exist before DataContext is set and
            // InitializeComponent runs, so any binding made through DataContext finds non-null
            // objects.
            this.pushParameters = new Authentication.PushParameters();
            this.pushInfo = new Dictionary<string, string>();
            this.DataContext = this;

            // The static testHarness property refers to the most recently constructed window.
            AuthenticationTestHarness.testHarness = this;

            InitializeComponent();
        }

        /// <summary>
        /// Filters a text box down to digits after each change, e.g. "1a2" becomes "12".
        /// </summary>
        private void TextBoxPermitOnlyNumericKeys(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            var textBox = sender as System.Windows.Controls.TextBox;
            int selectionStart = textBox.SelectionStart;
            int selectionLength = textBox.SelectionLength;

            string newText = string.Empty;
            foreach (char c in textBox.Text.ToCharArray())
            {
                if (Char.IsDigit(c) == true)
                {
                    newText += c;
                }
            }
            textBox.Text = newText;
            // The caret is restored but clamped to the shorter text: a start of 3 on the filtered
            // "12" becomes 2.
            textBox.SelectionStart = selectionStart <= textBox.Text.Length ? selectionStart : textBox.Text.Length;
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Automatic is the default IP source unless a source IP string is given.
            Authentication.ClientIpSource clientIpSource = Authentication.ClientIpSource.Automatic;
            Authentication.PushParameters pushParams = null;

            System.Net.IPAddress ipAddressOverride = null;

            // Unlike the property setters, this uses the Uri constructor, which throws
            // UriFormatException for text it cannot parse instead of skipping it.
            if (!string.IsNullOrEmpty(this.customEnrollmentPortalUrlString))
            {
                this.guiConfig.customEnrollmentPortalUrl = new Uri(this.customEnrollmentPortalUrlString);
            }
            if (!string.IsNullOrEmpty(this.customHelpUrlString))
            {
                this.guiConfig.customHelpUrl = new Uri(this.customHelpUrlString);
            }

            // A fresh PushParameters is sent only when a field has a value, so the wizard gets
            // null when every push field is empty; empty fields are left unset on the copy.
            if (!string.IsNullOrEmpty(this.pushParameters.displayUserActionVerb) ||
                !string.IsNullOrEmpty(this.pushParameters.displayUsernameOverride))
            {
                pushParams = new Authentication.PushParameters();
                if (!string.IsNullOrEmpty(this.pushParameters.displayUserActionVerb))
                {
                    pushParams.displayUserActionVerb = this.pushParameters.displayUserActionVerb;
                }
                if (!string.IsNullOrEmpty(this.pushParameters.displayUsernameOverride))
                {
                    pushParams.displayUsernameOverride = this.pushParameters.displayUsernameOverride;
                }
            }

            // Extra push info alone is enough to create the parameters object; the dictionary
            // itself is shared, not copied.
            if (this.pushInfo.Count > 0)
            {
                if (pushParams == null)
                {
                    pushParams = new Authentication.PushParameters();
                }
                pushParams.additionalDisplayInfo = this.pushInfo;
            }

            // Whitespace-only text counts as no override; text that fails to parse shows an error
            // and returns before the wizard is shown.
            if (!string.IsNullOrWhiteSpace(this.sourceIpString))
            {
                if (System.Net.IPAddress.TryParse(this.sourceIpString, out ipAddressOverride))
                {
                    clientIpSource = Authentication.ClientIpSource.CreateSpecified(ipAddressOverride);
                }
                else
                {
                    System.Windows.MessageBox.Show(this, "Error parsing IP address", null, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }
            }

            Util.Logger.globalLogger.WriteLine();
            Util.Logger.globalLogger.WriteLine("Displaying authentication wizard");
            // The wizard's result carries the authentication result plus user and cancellation
            // flags that the summary below reports.
            var showResult = Valnovan.Gui.AuthenticationWizard.ShowUseActiveWindowParent(
                this.guiConfig, 
                this.valnovanUsername,
                clientIpSource, 
                pushParams,
                this.serviceTrustToken
                );

            string resultsText = "";
            // When the failure policy decided the outcome, the summary reports the exception type,
            // message and stack trace instead of token details.
            if (showResult.authenticationResult.setByRemotingFailurePolicy) {
                resultsText += string.Format("\nAuth info:  allowed={0} SetByFailPolicy ", showResult.authenticationResult.allow);
                resultsText += string.Format("\n   Failure:  {0}:{1}", showResult.authenticationResult.failureException.GetType().Name, showResult.authenticationResult.failureException.Message);
                resultsText += string.Format("\n{0}", showResult.authenticationResult.failureException.StackTrace);
            } else {
                resultsText += string.Format("\nAuth info:  allowed={0}", showResult.authenticationResult.allow);
                if (!string.IsNullOrWhiteSpace(showResult.authenticationResult.serviceTrustToken))
                {
                    // The returned token replaces serviceTrustToken only when the wizard asks for
                    // it to be stored, so the next click sends it back to the wizard.
                    if (showResult.storeTrustToken)
                    {
                        this.serviceTrustToken = showResult.authenticationResult.serviceTrustToken;
                    }
                    // The token is shown only for an allowed result.
                    if (showResult.authenticationResult.allow) {
                        resultsText += string.Format("   Trust Token:  {0}", showResult.authenticationResult.serviceTrustToken);
                    }
                }
            }

            resultsText += string.Format("\nUser info:  known={0}, can auth={1}, bypass={2}", showResult.knownUser, showResult.canAuthenticate, showResult.canBypass);
            if (showResult.cancelled)
            {
                resultsText += string.Format("\nCANCELLED");
            }
            if (showResult.nonresultFailure != null)
            {
                resultsText += string.Format("\nNon-Result Failure:  {0}:  {1}", showResult.nonresultFailure.GetType().Name, showResult.nonresultFailure.Message);
                resultsText += string.Format("\n{0}", showResult.nonresultFailure);
            }

            // The summary is put on the clipboard before the message box appears.
            System.Windows.Clipboard.SetData(System.Windows.DataFormats.Text, resultsText);

            // The icon reflects the outcome: Information when allowed, Warning otherwise.
            if (showResult.authenticationResult.allow)
            {
                System.Windows.MessageBox.Show(this, resultsText, "Results", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            else
            {
                System.Windows.MessageBox.Show(this, resultsText, "Results", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Replacing the whole Configuration raises PropertyChanged for guiConfig only; the
        /// fail-mode flags are notified separately by the load handlers.
        /// </summary>
        public Configuration guiConfig { 
            get { return this.property_guiConfig; }
            private set { Util.Gui.GuiBase.ChangePropertyFieldAndNotifyObject<Configuration>(this, this.PropertyChanged, ref this.property_guiConfig, value); }
        }
        public string valnovanUsername {
            get { return this.property_valnovanUsername; }
            set { Util.Gui.GuiBase.ChangePropertyFieldAndNotifyString(this, this.PropertyChanged, ref this.property_valnovanUsername, value); }
        }
        public string sourceIpString {
            get { return this.property_sourceIpString; }
            set { Util.Gui.GuiBase.ChangePropertyFieldAndNotifyString(this, this.PropertyChanged, ref this.property_sourceIpString, value); }
        }
        /// <summary>
        /// PushParameters and pushInfo raise no notifications; their contents are edited in place
        /// and read when the button is clicked.
        /// </summary>
        public Authentication.PushParameters pushParameters { get; private set; }
        public Dictionary<string, string> pushInfo { get; private set; }
        public string serviceTrustToken {
            get { return this.property_serviceTrustToken; }
            set { Util.Gui.GuiBase.ChangePropertyFieldAndNotifyString(this, this.PropertyChanged, ref this.property_serviceTrustToken, value); }
        }
        public string customEnrollmentPortalUrlString
        {
            get { return this.property_customEnrollmentPortalUrlString; }
            set
            {
                // A Uri is set only when the helper reports that the stored string actually
                // changed and it is an absolute URI; empty or partly typed text is skipped.
                if (Util.Gui.GuiBase.ChangePropertyFieldAndNotifyString(this, PropertyChanged, ref this.property_customEnrollmentPortalUrlString, value) &&
                    Uri.TryCreate(this.property_customEnrollmentPortalUrlString, UriKind.Absolute, out Uri customEnrollmentPortalUrl))
                {
                    this.guiConfig.customEnrollmentPortalUrl = customEnrollmentPortalUrl;
                }
            }
        }
        public string customHelpUrlString
        {
            get { return this.property_customHelpUrlString; }
            set
            {
                if (Util.Gui.GuiBase.ChangePropertyFieldAndNotifyString(this, PropertyChanged, ref this.property_customHelpUrlString, value) &&
                    Uri.TryCreate(this.property_customHelpUrlString, UriKind.Absolute, out Uri customHelpUrl))
                {
                    this.guiConfig.customHelpUrl = customHelpUrl;
                }
            }
        }

        /// <summary>
        /// Exposes guiConfig.failPolicy as a flag for one of two radio buttons; any policy other
        /// than the two shared ones makes the getter throw.
        /// </summary>
        public bool ValnovanFailOpen { 
            get {
                if (this.guiConfig.failPolicy.Equals(Authentication.FailOpen))
                {
                    return true;
                }
                else if (this.guiConfig.failPolicy.Equals(Authentication.FailSecure))
                {
                    return false;
                }
                throw new InvalidOperationException("Test harness does not support custom fail modes");
            } 
            set {
                // Example: setting true while the policy is FailSecure stores FailOpen, notifies
                // this property and ValnovanFailClosed, and ValnovanFailClosed then reads false.
                Authentication.CommunicationFailurePolicy newFailPolicy = value 
                    ? Authentication.FailOpen 
                    : Authentication.FailSecure;

                // Assigning the policy that is already set does nothing, so no notification is
                // raised.
                if (!object.ReferenceEquals(this.guiConfig.failPolicy, newFailPolicy))
                {
                    this.guiConfig.failPolicy = newFailPolicy;
                    Util.Gui.GuiBase.NotifyPropertyChangedFromSetter(this, this.PropertyChanged);
                    Util.Gui.GuiBase.NotifyPropertyChanged(this, this.PropertyChanged, "ValnovanFailClosed");
                }
            } 
        }
        /// <summary>
        /// Mirror of ValnovanFailOpen: it reads true for FailSecure and false for FailOpen, and
        /// comparisons use reference identity with the shared policy objects.
        /// </summary>
        public bool ValnovanFailClosed { 
            get {
                if (object.ReferenceEquals(this.guiConfig.failPolicy, Authentication.FailSecure))
                {
                    return true;
                }
                else if (object.ReferenceEquals(this.guiConfig.failPolicy, Authentication.FailOpen))
                {
                    return false;
                }
                throw new InvalidOperationException("Test harness does not support custom fail modes");
            }
            set {
                Authentication.CommunicationFailurePolicy newFailPolicy = value 
                    ? Authentication.FailSecure
                    : Authentication.FailOpen;

                if (!object.ReferenceEquals(this.guiConfig.failPolicy, newFailPolicy))
                {
                    this.guiConfig.failPolicy = newFailPolicy;
                    Util.Gui.GuiBase.NotifyPropertyChangedFromSetter(this, this.PropertyChanged);
                    // This notification mirrors the one in ValnovanFailOpen so that both radio
                    // buttons stay in step.
                    Util.Gui.GuiBase.NotifyPropertyChanged(this, this.PropertyChanged, "ValnovanFailOpen");
                }
            } 
        }

        /// <summary>
        /// Static reference to the most recently constructed window; the constructor assigns it.
        /// </summary>
        static public AuthenticationTestHarness testHarness { get; private set; }

        /// <summary>
        /// Sets up the global logger before creating the window, so logging from the wizard goes to
        /// a file in the temp directory.
        /// </summary>
        static public void ShowTestHarness()
        {
            Util.Logger.Configuration defaultLoggerConfig = new Util.Logger.Configuration();
            defaultLoggerConfig.targetFileNodeName = "ValnovanCsharpTestHarness.log";
            defaultLoggerConfig.targetDirectoryType = Util.Logger.TargetDirectoryType.Temp;
            Util.Logger.globalLogger.enableLogging = true;
            Util.Logger.globalLogger.Initialize(defaultLoggerConfig);
            Util.Logger.globalLogger.LogProcessInfo();

            AuthenticationTestHarness harnessWindow = new AuthenticationTestHarness();
            // ShowDialog blocks until the harness window closes.
            harnessWindow.ShowDialog();
        }

        /// <summary>
        /// Replaces the configuration with one deserialized from Unicode clipboard text, in the
        /// same form Click_SaveClipboard writes.
        /// </summary>
        void Click_LoadClipboard(object sender, System.Windows.RoutedEventArgs e)
        {
            if (System.Windows.Clipboard.ContainsText(System.Windows.TextDataFormat.UnicodeText))
            {
                Configuration newConfig = null;
                System.Exception thrown = Util.SafeDataContractSerializerDeserialize<Configuration>(System.Windows.Clipboard.GetText(System.Windows.TextDataFormat.UnicodeText), out newConfig);
                // On error the exception's type and message are shown and the current
                // configuration is kept.
                if (thrown == null)
                {
                    this.guiConfig = newConfig;
                    // The fail-mode flags derive from guiConfig.failPolicy, so both are
                    // re-notified after the object is replaced.
                    Util.Gui.GuiBase.NotifyPropertyChanged(this, this.PropertyChanged, "ValnovanFailOpen");
                    Util.Gui.GuiBase.NotifyPropertyChanged(this, this.PropertyChanged, "ValnovanFailClosed");
                }
                else
                {
                    Util.Gui.ShowMessageBoxOverActiveWindow(string.Format("Deserialization error {0}:  {1}", thrown.GetType().Name, thrown.Message));
                }
            }
            else
            {
                Util.Gui.ShowMessageBoxOverActiveWindow("No text on clipboard to read from!");
            }
        }
        /// <summary>
        /// Writes the configuration to the clipboard as DataContract text that Click_LoadClipboard
        /// can read back; a serialization error is shown instead.
        /// </summary>
        void Click_SaveClipboard(object sender, System.Windows.RoutedEventArgs e) 
        {
            string serialized = null;
            System.Exception thrown = Util.SafeDataContractSerializerSerialize<Configuration>(this.guiConfig, out serialized);
            if (thrown == null)
            {
                System.Windows.Clipboard.SetText(serialized);
            }
            else
            {
                Util.Gui.ShowMessageBoxOverActiveWindow(string.Format("Serialization error {0}:  {1}", thrown.GetType().Name, thrown.Message));
            }

        }

        void Click_LoadRegistry(object sender, System.Windows.RoutedEventArgs e) {
            // DoNothrow hands back any exception instead of throwing; guiConfig is assigned only
            // after deserialization returns, so a failed load leaves it unchanged.
            System.Exception except = Util.DoNothrow(() =>
            {
                this.guiConfig = Util.Serialization.Registry.DeserializeObject<Configuration>(AuthenticationTestHarness.RegistryKey_Settings);
            });
            if (except == null)
            {
                Util.Gui.GuiBase.NotifyPropertyChanged(this, this.PropertyChanged, "ValnovanFailOpen");
                Util.Gui.GuiBase.NotifyPropertyChanged(this, this.PropertyChanged, "ValnovanFailClosed");
                // After a successful load, the configuration is cloned and round-tripped through
                // DataContractSerializer.
                Configuration copyConfig = (Configuration)(this.guiConfig.Clone());
                DataContractSerializerTest<Configuration>(this.guiConfig);
            }
            else
            {
                Util.Gui.ShowMessageBoxOverActiveWindow(string.Format("Load error {0}:  {1}", except.GetType().Name, except.Message));
            }
        }

        /// <summary>
        /// Serializes the object to a memory stream, rewinds, reads it back as text, rewinds again
        /// and deserializes it; an exception escapes if the type cannot make the round trip.
        /// </summary>
        static private void DataContractSerializerTest<TestType>(TestType testObject)
        {
            System.Runtime.Serialization.DataContractSerializer dataContractSerializer = new System.Runtime.Serialization.DataContractSerializer(typeof(TestType));

            System.IO.MemoryStream memStream = new System.IO.MemoryStream();
            dataContractSerializer.WriteObject(memStream, testObject);
            // Each rewind is needed because WriteObject and ReadToEnd leave the stream position at
            // the end.
            memStream.Seek(0, System.IO.SeekOrigin.Begin);
            string stringRead = new System.IO.StreamReader(memStream, false).ReadToEnd();
            memStream.Seek(0, System.IO.SeekOrigin.Begin);
            TestType newObj = (TestType)dataContractSerializer.ReadObject(memStream);
        }

        void Click_SaveRegistry(object sender, System.Windows.RoutedEventArgs e)
        {
            // Saves under the per-user registry key, passing a new Configuration as the third
            // argument; errors are reported in a message box and success is silent.
            System.Exception except = Util.DoNothrow(() =>
            {
                Util.Serialization.Registry.SerializeObject<Configuration>(this.guiConfig, AuthenticationTestHarness.RegistryKey_Settings, new Configuration());
            });
            if (except != null)
            {
                Util.Gui.ShowMessageBoxOverActiveWindow(string.Format("Save error {0}:  {1}", except.GetType().Name, except.Message));
            }
        }
    }
}
