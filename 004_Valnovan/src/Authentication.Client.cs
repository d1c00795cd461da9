/*
 * Wraps RawClient with retry handling and failure-policy translation. Each public call runs the
 * raw API through RetryableMethod, and each NoThrow variant returns the outcome as a Result
 * through RawClient.CallValnovanMethodNoThrow instead of throwing. The configured failure policy
 * turns communication errors into AuthenticateResult values that permit or deny access, or into
 * null when the policy says to keep trying. Initialize must be called once before any other
 * member, and Dispose releases the RawClient it created.
 */
using System;
using System.Net;

namespace Valnovan
{
    internal static partial class Authentication
    {
        /// <summary>
        /// The main interface for communicating with the remote service for the purpose of authenticating a user.
        /// </summary>
        /// <remarks>
        /// This adds automatic retry management and failure translation on top of RawClient.
        /// </remarks>
        public class Client : IDisposable
        {
            /// <summary>
            /// Null until Initialize and again after Dispose; every member except Initialize and
            /// Dispose dereferences it.
            /// </summary>
            private RawClient actualClient;
            private Configuration property_configuration;

            /// <summary>
            /// Turns a caught failure into a result: it returns true when newResult holds a usable
            /// result, and sets retryMethod false to stop further attempts.
            /// </summary>
            private delegate bool FailureToResultTranslator<T>(Exception failureException, ref T newResult, out bool retryMethod);

            /// <summary>
            /// The configuration used for communications.
            /// </summary>
            public Configuration configuration
            {
                get
                {
                    return this.property_configuration;
                }
                private set
                {
                    this.property_configuration = value;
                }
            }

            /// <summary>
            /// True if the last call was cancelled.
            /// </summary>
            public bool lastCallCancelled
            {
                // Passes through to RawClient. RetryableMethod stops when it is true, and the
                // transaction worker clears it after a recoverable cancel.
                get
                {
                    return this.actualClient.lastCallCancelled;
                }
                set
                {
                    this.actualClient.lastCallCancelled = value;
                }
            }

            /// <summary>
            /// The client IP address as determined by the service, if known.
            /// </summary>
            public IPAddress clientIpAddress
            {
                get
                {
                    return this.actualClient.clientIpAddress;
                }
            }

            /// <summary>
            /// Initializes a Client with the provided configuration.
            /// </summary>
            /// <param name="newConfiguration">The configuration to use for communications.  The configuration should not be modified once Initialize is called.</param>
            public void Initialize(Configuration newConfiguration)
            {
                // A second call throws instead of replacing the RawClient.
                if (actualClient != null)
                {
                    throw new InvalidOperationException("Initialize already called");
                }

                this.actualClient = new RawClient();
                // RawClient and this Client hold the same Configuration instance, which is why it
                // must not change afterwards.
                this.actualClient.Initialize(newConfiguration);
                this.configuration = newConfiguration;
            }

            /// <summary>
            /// Cancels all currently outstanding operations.
            /// </summary>
            public void Cancel()
            {
                // Cancels RawClient's outstanding calls; the transaction's cancelled setter uses
                // this to interrupt a blocking poll.
                actualClient.Cancel();
            }

            /// <summary>
            /// Gets the Valnovan username from the provided specified username and optional default domain.
            /// </summary>
            /// <param name="specifiedUsername">The raw username specified by the user.</param>
            /// <param name="specifiedDomain">Optional.  If specified, a default domain to be appended to the username, if the username requires one.</param>
            /// <returns>The translated username, or null if the username is null.</returns>
            public string GetValnovanUsername(string specifiedUsername, string specifiedDomain)
            {
                return actualClient.GetValnovanUsername(specifiedUsername, specifiedDomain);
            }

            public bool TranslateWaitforstatusFailureToAuthenticateResult(Exception failureException, ref AuthenticateResult newResult, out bool retryMethod)
            {
                // Used as the translator for Authenticate and Authenticate_WaitForStatusChange. A
                // timeout becomes a Timeout result with retryMethod false, so RetryableMethod
                // returns it at once instead of throwing.
                if (failureException is TimeoutException)
                {
                    newResult = new AuthenticateResult();
                    newResult.allow = false;
                    newResult.inProgress = false;
                    newResult.failureException = failureException;
                    newResult.setByRemotingFailurePolicy = false;
                    newResult.statusDescription = "Login timed out.";
                    newResult.statusType = AuthenticationStatus.Timeout;
                    retryMethod = false;
                    return true;
                }

                // Other failures go through the policy with retryMethod true. A KeepTrying null
                // lets RetryableMethod try again while attempts remain, and a Permit or Deny
                // result is returned because having a result ends the loop.
                newResult = TranslateWaitforstatusFailureToAuthenticateResult(failureException);
                retryMethod = true;
                return newResult != null;
            }

            public AuthenticateResult TranslateWaitforstatusFailureToAuthenticateResult(Exception failureException)
            {
                AuthenticateResult translatedResult = new AuthenticateResult();
                translatedResult.allow = false;
                translatedResult.inProgress = false;
                translatedResult.failureException = failureException;

                // A timeout is reported as Timeout without consulting the failure policy.
                if (failureException is TimeoutException)
                {
                    translatedResult.statusDescription = "Login timed out.";
                    translatedResult.statusType = AuthenticationStatus.Timeout;
                }
                else
                {
                    // The policy maps the exception to a failure point and checks it against the
                    // permit and deny flag sets, with deny winning. Example with FailOpen: a
                    // WebException with ConnectFailure status is Connect, which Any contains and
                    // None does not, so the answer is Permit.
                    AuthenticationFailureAction failureHandling = this.configuration.failPolicy.AuthenticationFailureAuthenticationResult
                        (failureException, this.configuration.apiHostname, true);

                    // These repeat the initial values. What marks a policy result is
                    // setByRemotingFailurePolicy.
                    translatedResult.inProgress = false;
                    translatedResult.failureException = failureException;
                    translatedResult.setByRemotingFailurePolicy = true;

                    if (failureHandling == AuthenticationFailureAction.Permit)
                    {
                        translatedResult.allow = true;
                        translatedResult.statusType = AuthenticationStatus.Allow;
                    }
                    else if (failureHandling == AuthenticationFailureAction.Deny)
                    {
                        translatedResult.allow = false;
                        translatedResult.statusType = AuthenticationStatus.Deny;
                    }
                    else
                    {
                        // KeepTrying yields null, which callers treat as no result: the
                        // transaction reports a non-result failure, and RetryableMethod keeps
                        // retrying.
                        translatedResult = null;
                    }
                }

                return translatedResult;
            }

            public AuthenticateResult TranslateGetcapabilitiesFailureToAuthenticateResult(Exception failureException)
            {
                // Never returns null, because the capabilities policy only permits or denies.
                AuthenticateResult translatedResult = new AuthenticateResult();
                translatedResult.inProgress = false;
                translatedResult.failureException = failureException;
                translatedResult.setByRemotingFailurePolicy = true;

                // Example with FailSecure: every failure point is in the deny set, so access is
                // denied, reported as Timeout for a TimeoutException and as Deny for anything
                // else.
                if (this.configuration.failPolicy.GetCapabilitiesFailureAuthenticationResult(failureException, this.configuration.apiHostname, true))
                {
                    translatedResult.allow = true;
                    translatedResult.statusType = AuthenticationStatus.Allow;
                    translatedResult.statusDescription = "Error contacting Valnovan; logging you in...";
                }
                else
                {
                    translatedResult.allow = false;

                    if (failureException is TimeoutException)
                    {
                        translatedResult.statusType = AuthenticationStatus.Timeout;
                    }
                    else
                    {
                        translatedResult.statusType = AuthenticationStatus.Deny;
                    }

                    translatedResult.statusDescription = "Error contacting Valnovan";
                }

                return translatedResult;
            }

            public void Dispose()
            {
                // A second call finds actualClient null and only clears configuration again.
                if (this.actualClient != null)
                {
                    this.actualClient.Dispose();
                    this.actualClient = null;
                }

                this.configuration = null;
            }

            public bool IsServiceAvailable()
            {
                // These wrappers use the default noRetries of int.MaxValue, which means the
                // configured automatic retry settings.
                return this.RetryableMethod(() => actualClient.IsServiceAvailable());
            }

            public DateTime GetServiceTime()
            {
                return this.RetryableMethod(() => actualClient.GetServiceTime());
            }

            public DateTime GetServiceTimeUtc()
            {
                return this.RetryableMethod(() => actualClient.GetServiceTimeUtc());
            }

            public bool IsServiceLicensed()
            {
                return this.RetryableMethod(() => actualClient.IsServiceLicensed());
            }

            public System.Drawing.Image GetLogo()
            {
                return this.RetryableMethod(() => actualClient.GetLogo());
            }

            public System.Windows.Controls.Image GetLogoWpf()
            {
                return this.RetryableMethod(() => actualClient.GetLogoWpf());
            }

            public ResultEnroll EnrollUser(string username, TimeSpan enrollmentValidityPeriod)
            {
                return this.RetryableMethod(() => actualClient.EnrollUser(username, enrollmentValidityPeriod));
            }

            public ResultEnroll EnrollRandomUser(TimeSpan enrollmentValidityPeriod)
            {
                return this.RetryableMethod(() => actualClient.EnrollRandomUser(enrollmentValidityPeriod));
            }

            public EnrollmentStatus GetEnrollmentStatus(string userID, Uri activationCode)
            {
                return this.RetryableMethod(() => actualClient.GetEnrollmentStatus(userID, activationCode));
            }

            public ResultAuthenticationCapabilities GetAuthenticationCapabilities(UserIdentity userIdentity, ClientIpSource sourceIP, string serviceTrustToken)
            {
                // The capabilities call uses its own retry count and ignores
                // automaticRetryOnFailure. The default of 2 gives three attempts.
                return this.RetryableMethod(
                    () => actualClient.GetAuthenticationCapabilities(userIdentity, sourceIP, serviceTrustToken),
                    (int) this.configuration.getCapabilitiesRetryCount
                );
            }

            public void RequestSmsPasscodes(UserIdentity userIdentity, ClientIpSource sourceIP, string targetDeviceId)
            {
                // The void overload wraps the action so it follows the same retry rules.
                this.RetryableMethod(() =>
                {
                    actualClient.RequestSmsPasscodes(userIdentity, sourceIP, targetDeviceId);
                });
            }

            public AuthenticateResult Authenticate(UserIdentity userIdentity, AuthenticationMethod factor, ClientIpSource sourceIP, string targetDeviceId, string passcode, PushParameters pushInfo)
            {
                // With the translator, a timeout becomes a final Timeout result and Permit or Deny
                // become results. Only KeepTrying decisions leave the failure to be retried or
                // rethrown.
                return this.RetryableMethod(
                    () => actualClient.Authenticate(userIdentity, factor, sourceIP, targetDeviceId, passcode, pushInfo),
                    int.MaxValue,
                    new FailureToResultTranslator<AuthenticateResult>(TranslateWaitforstatusFailureToAuthenticateResult)
                );
            }

            public string Authenticate_Start(UserIdentity userIdentity, AuthenticationMethod factor, ClientIpSource sourceIP, string targetDeviceId, string passcode, PushParameters pushInfo)
            {
                // The start call has no translator, so every failure is retried as configured and
                // then rethrown.
                return this.RetryableMethod(() => actualClient.Authenticate_Start(userIdentity, factor, sourceIP, targetDeviceId, passcode, pushInfo));
            }

            public AuthenticateResult Authenticate_WaitForStatusChange(string transactionId)
            {
                return this.RetryableMethod(
                    () => actualClient.Authenticate_WaitForStatusChange(transactionId),
                    int.MaxValue,
                    new FailureToResultTranslator<AuthenticateResult>(TranslateWaitforstatusFailureToAuthenticateResult)
                );
            }

            public Result<bool> IsServiceAvailableNoThrow()
            {
                // CallValnovanMethodNoThrow reports the outcome as a Result instead of throwing;
                // the transaction worker reads its succeeded, result, error and cancelled members.
                return actualClient.CallValnovanMethodNoThrow(() => IsServiceAvailable());
            }

            public Result<DateTime> GetServiceTimeNoThrow()
            {
                // Calls RawClient directly, so no retries are applied.
                return actualClient.CallValnovanMethodNoThrow(() => actualClient.GetServiceTime());
            }

            public Result<bool> IsServiceLicensedNoThrow()
            {
                return actualClient.CallValnovanMethodNoThrow(() => IsServiceLicensed());
            }

            public Result<System.Drawing.Image> GetLogoNoThrow()
            {
                return actualClient.CallValnovanMethodNoThrow(() => GetLogo());
            }

            public Result<System.Windows.Controls.Image> GetLogoWpfNoThrow()
            {
                return actualClient.CallValnovanMethodNoThrow(() => GetLogoWpf());
            }

            public Result<ResultEnroll> EnrollUserNoThrow(string username, TimeSpan enrollmentValidityPeriod)
            {
                return actualClient.CallValnovanMethodNoThrow(() => EnrollUser(username, enrollmentValidityPeriod));
            }

            public Result<ResultEnroll> EnrollRandomUserNoThrow(TimeSpan enrollmentValidityPeriod)
            {
                return actualClient.CallValnovanMethodNoThrow(() => EnrollRandomUser(enrollmentValidityPeriod));
            }

            public Result<EnrollmentStatus> GetEnrollmentStatusNoThrow(string userID, Uri activationCode)
            {
                // Calls RawClient directly, so no retries are applied.
                return actualClient.CallValnovanMethodNoThrow(() => actualClient.GetEnrollmentStatus(userID, activationCode));
            }

            public Result<ResultAuthenticationCapabilities> GetAuthenticationCapabilitiesNoThrow(UserIdentity userIdentity, ClientIpSource sourceIP, string serviceTrustToken)
            {
                return actualClient.CallValnovanMethodNoThrow(() => GetAuthenticationCapabilities(userIdentity, sourceIP, serviceTrustToken));
            }

            public Result<bool> RequestSmsPasscodesNoThrow(UserIdentity userIdentity, ClientIpSource sourceIP, string targetDeviceId)
            {
                return actualClient.CallValnovanMethodNoThrow(() =>
                {
                    // Calls RawClient directly instead of the retrying RequestSmsPasscodes, so one
                    // attempt is made; the returned true only marks success.
                    actualClient.RequestSmsPasscodes(userIdentity, sourceIP, targetDeviceId);
                    return true;
                });
            }

            public Result<AuthenticateResult> AuthenticateNoThrow(UserIdentity userIdentity, AuthenticationMethod factor, ClientIpSource sourceIP, string targetDeviceId, string passcode, PushParameters pushInfo)
            {
                return actualClient.CallValnovanMethodNoThrow(() => Authenticate(userIdentity, factor, sourceIP, targetDeviceId, passcode, pushInfo));
            }

            public Result<string> Authenticate_StartNoThrow(UserIdentity userIdentity, AuthenticationMethod factor, ClientIpSource sourceIP, string targetDeviceId, string passcode, PushParameters pushInfo)
            {
                return actualClient.CallValnovanMethodNoThrow(() => Authenticate_Start(userIdentity, factor, sourceIP, targetDeviceId, passcode, pushInfo));
            }

            public Result<AuthenticateResult> Authenticate_WaitForStatusChangeNoThrow(string transactionId)
            {
                return actualClient.CallValnovanMethodNoThrow(() => Authenticate_WaitForStatusChange(transactionId));
            }

            /// <summary>
            /// Calls a raw API method, retrying on failure as the configuration allows.
            /// </summary>
            /// <param name="apiCallToRetry">The call to make.</param>
            /// <param name="noRetries">The number of retries, or int.MaxValue to use the configured retry settings.</param>
            /// <param name="translateFailureToResult">Optional translation of a failure into a result.</param>
            /// <returns>The result of the call.</returns>
            private T RetryableMethod<T>(Func<T> apiCallToRetry, int noRetries = int.MaxValue, FailureToResultTranslator<T> translateFailureToResult = null)
            {
                // One attempt unless retries are configured or requested.
                int maximumAttempts = 1;
                T callResult = default(T);
                // lastFailure is cleared on success, and the check after the loop rethrows only
                // when no result was obtained.
                Exception lastFailure = Util.NotYetInitialized;
                bool stopRetrying = false;
                bool haveResult = false;
                bool retryMethod = true;

                // Example: with automaticRetryOnFailure true and the default count of 2,
                // maximumAttempts is 3; with it false, 1. An explicit noRetries of 0 also gives 1.
                if (noRetries == int.MaxValue)
                {
                    if (this.configuration.automaticRetryOnFailure)
                    {
                        maximumAttempts = this.configuration.automaticRetryOnFailure_Count + 1;
                    }
                }
                else
                {
                    maximumAttempts = noRetries + 1;
                }

                // Attempts stop on a result, on a stop decision, after the last allowed attempt,
                // or once the last call was cancelled, which is checked before each attempt.
                for (int attempt = 0; attempt < maximumAttempts && !haveResult && !stopRetrying && !this.lastCallCancelled; attempt++)
                {
                    try
                    {
                        callResult = apiCallToRetry();
                        lastFailure = null;
                        haveResult = true;
                    }
                    catch (Exception failure)
                    {
                        Util.Logger.globalLogger.WriteException(failure, "calling RetryableMethod method");
                        lastFailure = failure;

                        if (translateFailureToResult != null)
                        {
                            // A translator may supply the result for this failure. retryMethod is
                            // only updated here, so without a translator it stays true.
                            haveResult = translateFailureToResult(failure, ref callResult, out retryMethod);
                        }
                        stopRetrying = !retryMethod;

                        // Without a result, some web failures end retrying: a connect failure, or
                        // an HTTP response with status 500 or above. A response below 500 assigns
                        // false, so retrying continues.
                        if (!haveResult && lastFailure != null)
                        {
                            WebException webFailure = lastFailure as WebException;
                            if (webFailure != null)
                            {
                                if (webFailure.Status == WebExceptionStatus.ConnectFailure)
                                {
                                    stopRetrying = true;
                                }
                                else
                                {
                                    HttpWebResponse response = webFailure.Response as HttpWebResponse;
                                    if (response != null)
                                    {
                                        stopRetrying = (int) response.StatusCode >= 500;
                                    }
                                }
                            }
                        }
                    }
                }

                if (!haveResult && lastFailure != null)
                {
                    // The last failure is rethrown with its original stack trace, so callers and
                    // the NoThrow wrappers see the raw exception.
                    Util.RethrowExceptionSameStackTrace(lastFailure);
                }

                // When a translator supplied the result, it is returned just like a successful
                // call's.
                return callResult;
            }

            private void RetryableMethod(Action apiCallToRetry)
            {
                // The bool return is discarded; it lets the action share the generic retry loop.
                this.RetryableMethod<bool>(() =>
                {
                    apiCallToRetry();
                    return false;
                });
            }
        }
    }
}
