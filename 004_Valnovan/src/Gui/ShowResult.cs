using static Valnovan.Authentication;
using System;

namespace Valnovan.Gui
{
    /// <summary>
    /// Used to to provide incoming status on the Valnovan authentication transaction from the GUI side upon completion.
    /// The ShowWithResult entrypoint, used by the Valnovan ADFS Authentication Adapter can't use the dynamic type trick
    /// used by the Valnovan IIS UI.  This allows it make use of a TransactionStatus. The entire ShowResult is now passed
    /// around, too, because the authentication process can fail when simply figuring out whether or not we want
    /// to use Valnovan or Bypass at all, and even in cases where the transaction wasn't fully completed we still need
    /// to know a number of variables (could be a user that had successfully authenticated before, might even have
    /// a remember last login cookie that is valid, for instance).
    /// </summary>
    internal class ShowResult
    {
        /// <summary>
        /// Default for paths that never reached a transaction: an empty result, with every flag
        /// false and no failure recorded.
        /// </summary>
        public ShowResult( )
        {
            this.authenticationResult = new AuthenticateResult();
        }

        /// <summary>
        /// Copies outcome flags from the model's transaction, which must still exist, so call this
        /// before the model is disposed. The remember flag comes from the model, not the
        /// transaction.
        /// </summary>
        public ShowResult( AuthenticationDataModel newWizardDataModel, Exception newNonresultFailure)
        {
            this.authenticationResult = newWizardDataModel.transaction.authenticationResult;
            this.canAuthenticate = newWizardDataModel.transaction.canAuthenticate;
            this.canBypass = newWizardDataModel.transaction.canBypass;
            this.knownUser = newWizardDataModel.transaction.knownUser;
            this.cancelled = newWizardDataModel.transaction.cancelled;
            this.nonresultFailure = newNonresultFailure;
            this.storeTrustToken = newWizardDataModel.rememberAuthentication;
            this.valnovanUsername = newWizardDataModel.valnovanUserName;
        }

        /// <summary>
        /// The individual response from the Valnovan authentication service... Passed to other parts of
        /// the Valnovan network stack so they have access to the available data.  Since version 1.2.0
        /// the method of completion is always encoded.
        /// </summary>
        public AuthenticateResult authenticationResult { get; set; }

        /// <summary>
        /// If not null, then something went very wrong on the client and the rest of the data
        /// structure is unreliable.
        /// </summary>
        public Exception nonresultFailure { get; set; }

        /// <summary>
        /// The Valnovan Authentication Service recognizes this user and has returned the managed status.
        /// If false, most other things would result in an exception being raised
        /// </summary>
        public bool knownUser { get; set; }

        /// <summary>
        /// Indicates that the current transaction would be approved by the Valnovan Authentication Service
        /// </summary>
        public bool canAuthenticate { get; set; }

        /// <summary>
        /// Indicates that the current transaction would ALSO be ok if it was a bypass attempt (ie submitting without
        /// passcode data or further credentials).
        /// </summary>
        public bool canBypass { get; set; }

        /// <summary>
        /// If true, should store the returned result value as a bypass cookie speed using via the Valnovan API
        /// </summary>
        public bool storeTrustToken { get; set; }

        /// <summary>
        /// Something caused the authentication to be interrupted by the end user such that it timed out and was cancelled.
        /// This is a failure to complete, not denied authentication.
        /// </summary>
        public bool cancelled { get; set; }

        /// <summary>
        /// Returns the value the user has inputted as their valnovan username, ignoring the state of any remember me cookie.
        /// For instance, if the user checks the remember me cookie and then updates the username that is sent a new
        /// remember me status will be set.
        /// </summary>
        public string valnovanUsername { get; set; }
        
    } // end class
}
