using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Valnovan
{
    internal static partial class Authentication
    {
        /// <summary>
        /// Provides methods exercising the raw Valnovan API.
        /// </summary>
        public class RawClient : ClientBase<Configuration>
        {
            /// <summary>
            /// Initializes a Client with the provided configuration.
            /// </summary>
            /// <param name="newConfiguration">The configuration to use for communications.  The configuration should not be modified once Initialize is called.</param>
            public virtual void Initialize(Configuration newConfiguration)
            {
                ClientBaseInitialize(newConfiguration);
            }

            /// <summary>
            /// Initializes a Client with the provided configuration.
            /// </summary>
            /// <param name="newConfiguration">The configuration to use for communications.  The configuration should not be modified once Initialize is called.</param>
            /// <returns>The exception that occured during initialization, or <code>null</code> if no exception occured.</returns>
            public virtual Exception InitializeNoThrow(Configuration newConfiguration)
            {
                // Errors are returned instead of thrown; null means success.
                return Util.DoNothrow(() =>
                {
                    Initialize(newConfiguration);
                });
            }

            /// <summary>
            /// Returns true if the authentication service is available, false otherwise.
            /// </summary>
            /// <returns>Returns true if the authentication service is available, false otherwise.</returns>
            public bool IsServiceAvailable()
            {
                // Never throws: any failure is logged and reported as false.
                bool result = false;

                try
                {
                    CheckUpdateServerTime(NoTimeoutOverride);
                    this.GetServiceTime();
                    result = true;
                }
                catch (Exception failure)
                {
                    Util.Logger.globalLogger.WriteException(failure);
                    result = false;
                }

                return result;
            }

            /// <summary>
            /// Obtains the time at the authentication service.
            /// </summary>
            /// <returns>The date and time the server considers to be "now", in local time.</returns>
            /// <exception cref="InvalidOperationException">The API has not been initialized.</exception>
            public DateTime GetServiceTime()
            {
                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }

                CheckUpdateServerTime(NoTimeoutOverride);
                // A null result gives DateTime.MinValue instead of an exception.
                ResultTime result = CallValnovanEndpoint<ResultTime>(EndpointPath_Ping, ValnovanWebMethod.Get, null, false);

                if (result != null)
                {
                    return result.localTime;
                }

                return DateTime.MinValue;
            }

            /// <summary>
            /// Obtains the time at the authentication service.
            /// </summary>
            /// <returns>The date and time the server considers to be "now", in UTC time.</returns>
            /// <exception cref="InvalidOperationException">The API has not been initialized.</exception>
            public DateTime GetServiceTimeUtc()
            {
                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }

                CheckUpdateServerTime(NoTimeoutOverride);
                ResultTime result = CallValnovanEndpoint<ResultTime>(EndpointPath_Ping, ValnovanWebMethod.Get, null, false);
                if (result != null)
                {
                    return result.utcTime;
                }

                return DateTime.MinValue;
            }

            /// <summary>
            /// Checks whether the configured credentials are accepted by the service.
            /// </summary>
            /// <returns>True if the check succeeded.</returns>
            /// <exception cref="InvalidOperationException">The API has not been initialized.</exception>
            public bool IsServiceLicensed()
            {
                bool result = false;

                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }

                CheckUpdateServerTime(NoTimeoutOverride);

                // Any non-null result counts as licensed. A failed call throws rather than
                // returning false.
                if (CallValnovanEndpoint<ResultTime>(EndpointPath_Check, ValnovanWebMethod.Get, null, true) != null)
                {
                    result = true;
                }

                return result;
            }

            /// <summary>
            /// Fetches the organization's logo.
            /// </summary>
            /// <returns>The logo image, or null if the organization has no logo.</returns>
            /// <exception cref="InvalidOperationException">The API has not been initialized.</exception>
            public System.Drawing.Image GetLogo()
            {
                bool contentSuccess = false;
                Stream localStream;
                System.Drawing.Image result = null;

                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }

                CheckUpdateServerTime(NoTimeoutOverride);

                try
                {
                    // Only image/png is accepted. Any other content type is passed to
                    // ThrowErrorResponse.
                    using (HttpWebResponse response = CallValnovanEndpoint(EndpointPath_Logo, ValnovanWebMethod.Get, null, true, NoTimeoutOverride, out contentSuccess, out localStream))
                    {
                        if (response != null)
                        {
                            if (response.ContentType.Equals("image/png", StringComparison.CurrentCultureIgnoreCase))
                            {
                                result = System.Drawing.Image.FromStream(localStream);
                            }
                            else
                            {
                                ThrowErrorResponse(response, EndpointPath_Logo, null);
                            }
                        }
                    }
                }
                catch (ValnovanMethodFailedException valnovanMethodFailed)
                {
                    Util.Logger.globalLogger.WriteException(valnovanMethodFailed);
                    // Only method error code 40401 is absorbed, leaving the result null. Every
                    // other method failure is rethrown.
                    if (valnovanMethodFailed.methodErrorCode != 40401)
                    {
                        throw;
                    }
                }

                return result;
            }


            /// <summary>
            /// GetHbitmap creates a GDI bitmap that the caller owns and must free with
            /// DeleteObject. The finally below frees it even if the conversion throws.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("gdi32")]
            private static extern bool DeleteObject(IntPtr objectHandle);

            public System.Windows.Controls.Image GetLogoWpf()
            {
                System.Drawing.Image logo = null;
                System.Windows.Controls.Image result = null;

                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }

                CheckUpdateServerTime(NoTimeoutOverride);

                // Goes through GetLogo, so the same content check and error handling apply.
                logo = this.GetLogo();
                if (logo != null)
                {
                    // Convert BMP to WPF BitmapSource, which copies the pixels, so the GDI bitmap
                    // and the images are released afterwards
                    BitmapSource source;
                    using (logo)
                    using (Bitmap logoBitmap = new Bitmap(logo))
                    {
                        IntPtr logoBitmapHandle = logoBitmap.GetHbitmap();
                        try
                        {
                            source = Imaging.CreateBitmapSourceFromHBitmap
                            (
                                logoBitmapHandle,
                                IntPtr.Zero,
                                System.Windows.Int32Rect.Empty,
                                BitmapSizeOptions.FromEmptyOptions()
                            );
                        }
                        finally
                        {
                            DeleteObject(logoBitmapHandle);
                        }
                    }

                    result = new System.Windows.Controls.Image();
                    result.Source = source;
                    // Fill stretches the image to the control's size without keeping its
                    // proportions.
                    result.Stretch = Stretch.Fill;
                }

                return result;
            }

            /// <summary>
            /// Enrolls a specific user.
            /// </summary>
            /// <param name="username">The name of the user to enroll.</param>
            /// <param name="enrollmentValidityPeriod">How long to allow the enrollment URL to be active before it expires, or <code>TimeSpan.Zero</code>to use the server default.</param>
            /// <returns>A valid ResultEnroll object if successful.</returns>
            /// <exception cref="ArgumentNullException"><code>username</code> is null or empty string.</exception>
            /// <exception cref="InvalidOperationException">The API has not been initialized.</exception>
            public Authentication.ResultEnroll EnrollUser(string username, TimeSpan enrollmentValidityPeriod)
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>();

                // An empty username counts as missing and also throws ArgumentNullException.
                if (string.IsNullOrEmpty(username))
                {
                    throw new ArgumentNullException("username");
                }
                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }

                CheckUpdateServerTime(NoTimeoutOverride);

                parameters["username"] = username;
                // TimeSpan.Zero leaves valid_secs out, so the service applies its default.
                // TotalSeconds is a double formatted with the current culture: one hour is sent as
                // "3600", and 90.5 seconds as "90.5", or "90,5" in a culture with a decimal comma.
                if (enrollmentValidityPeriod != TimeSpan.Zero)
                {
                    parameters["valid_secs"] = enrollmentValidityPeriod.TotalSeconds.ToString();
                }

                return CallValnovanEndpoint<ResultEnroll>(EndpointPath_Enroll, ValnovanWebMethod.Post, parameters, true);
            }

            /// <summary>
            /// Enrolls a new user whose username is generated by the service.
            /// </summary>
            /// <param name="enrollmentValidityPeriod">How long to allow the enrollment URL to be active before it expires, or <code>TimeSpan.Zero</code>to use the server default.</param>
            /// <returns>A valid ResultEnroll object if successful.</returns>
            /// <exception cref="InvalidOperationException">The API has not been initialized.</exception>
            public Authentication.ResultEnroll EnrollRandomUser(TimeSpan enrollmentValidityPeriod)
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>();

                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }

                CheckUpdateServerTime(NoTimeoutOverride);

                if (enrollmentValidityPeriod != TimeSpan.Zero)
                {
                    parameters["valid_secs"] = enrollmentValidityPeriod.TotalSeconds.ToString();
                }

                return CallValnovanEndpoint<ResultEnroll>(EndpointPath_Enroll, ValnovanWebMethod.Post, parameters, true);
            }

            /// <summary>
            /// Gets the status of the enrollment identified by the URI returned from the EnrollUser method.
            /// </summary>
            /// <param name="userID">The unique ID the service assigned to the user for whom the activation URL was created.</param>
            /// <param name="activationUrl">The activation URL that identifies the enrollment.</param>
            /// <returns>The current status of the enrollment attempt.</returns>
            /// <exception cref="InvalidOperationException">The API has not been initialized.</exception>
            public Authentication.EnrollmentStatus GetEnrollmentStatus(string userID, Uri activationUrl)
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>();

                if (string.IsNullOrEmpty(userID))
                {
                    throw new ArgumentNullException("userId");
                }
                if (activationUrl == null)
                {
                    throw new ArgumentNullException("activationCode");
                }

                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }

                CheckUpdateServerTime(NoTimeoutOverride);
                parameters["user_id"] = userID;
                parameters["activation_code"] = activationUrl.ToString();

                string statusName = CallValnovanEndpoint<string>(EndpointPath_EnrollStatus, ValnovanWebMethod.Post, parameters, true);
                EnrollmentStatus parsedEnrollmentStatus = EnrollmentStatus.Unrecognized;

                // A name that does not parse leaves the status Unrecognized. The parse matches
                // member names, ignoring case.
                Util.DoNothrow(() =>
                {
                    parsedEnrollmentStatus = (EnrollmentStatus)Enum.Parse(typeof(EnrollmentStatus), statusName, true);
                });

                return parsedEnrollmentStatus;
            }

            public Authentication.ResultAuthenticationCapabilities GetAuthenticationCapabilities(UserIdentity userIdentity, Authentication.ClientIpSource sourceIP, string serviceTrustToken)
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>();

                // The checks run in order: null identity, then initialization, then blank
                // identity.
                if (userIdentity == null)
                {
                    throw new ArgumentNullException("userIdentity");
                }
                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }
                if (String.IsNullOrWhiteSpace(userIdentity.identity))
                {
                    throw new ArgumentException("User identity is empty - identity field is null/whitespace", "userIdentity");
                }

                // The GetCapabilities timeout, in milliseconds, bounds both the time check and the
                // preauth call below.
                CheckUpdateServerTime(this.configuration.getCapabilitiesTimeout);

                // A username and a user ID go under different parameter names, and only one of
                // them is sent.
                if (userIdentity.idType == UserIdentity.IdentityType.Username)
                {
                    parameters["username"] = userIdentity.identity;
                }
                else
                {
                    parameters["user_id"] = userIdentity.identity;
                }

                string clientIpString = this.GetSourceIpString(sourceIP);
                if (clientIpString != null)
                {
                    parameters["ipaddr"] = clientIpString;
                }

                // The trust token is sent only when one was supplied.
                if (serviceTrustToken != null)
                {
                    parameters["trusted_device_token"] = serviceTrustToken;
                }

                return CallValnovanEndpoint<Authentication.ResultAuthenticationCapabilities>(EndpointPath_Preauth, ValnovanWebMethod.Post, parameters, true, this.configuration.getCapabilitiesTimeout);
            }

            public void RequestSmsPasscodes(UserIdentity userIdentity, Authentication.ClientIpSource sourceIP, string targetDeviceId)
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>();

                if (userIdentity == null)
                {
                    throw new ArgumentNullException("userIdentity");
                }
                // An empty device ID counts as missing.
                if (String.IsNullOrEmpty(targetDeviceId))
                {
                    throw new ArgumentException("targetDeviceId");
                }
                if (String.IsNullOrWhiteSpace(userIdentity.identity))
                {
                    throw new ArgumentException("User identity is empty - identity field is null/whitespace", "userIdentity");
                }

                CheckUpdateServerTime(NoTimeoutOverride);

                if (userIdentity.idType == UserIdentity.IdentityType.Username)
                {
                    parameters["username"] = userIdentity.identity;
                }
                else
                {
                    parameters["user_id"] = userIdentity.identity;
                }

                string clientIpString = this.GetSourceIpString(sourceIP);
                if (clientIpString != null)
                {
                    parameters["ipaddr"] = clientIpString;
                }

                // SMS passcodes are requested through the auth endpoint with factor sms. The
                // response is not used.
                parameters["factor"] = "sms";
                parameters["device"] = targetDeviceId;

                CallValnovanEndpoint<ResultAuthSynchronous>(EndpointPath_Auth, ValnovanWebMethod.Post, parameters, true);
            }

            /// <summary>
            /// Authenticates a user with the given device and authentication factor.
            /// </summary>
            /// <param name="userIdentity">The username to authenticate as.</param>
            /// <param name="factor">The type of authentication factor to use.</param>
            /// <param name="sourceIP">(optional) Null to send no IP, or the source of the IP address to send.</param>
            /// <param name="targetDeviceId">Required for the push and phone factors.  The device that will be used to authenticate.</param>
            /// <param name="passcode">The value supplied for the 'passcode' factor.  Can be left null if factor is not 'passcode'.</param>
            /// <param name="pushInfo">(optional) Null or information about the display of the destination device.</param>
            /// <returns>A valid AuthenticateResult if successful.</returns>
            public Authentication.AuthenticateResult Authenticate(UserIdentity userIdentity, Authentication.AuthenticationMethod factor, Authentication.ClientIpSource sourceIP, string targetDeviceId, string passcode, Authentication.PushParameters pushInfo)
            {
                Authentication.AuthenticateResult finalResult = null;
                // Parameters are validated before the initialization check, so bad arguments are
                // reported first.
                Dictionary<string, string> parameters = this.Authenticate_SetAndValidateParameters(userIdentity, factor, sourceIP, targetDeviceId, passcode, pushInfo, true);

                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }

                ResultAuthSynchronous result = CallValnovanEndpoint<ResultAuthSynchronous>(EndpointPath_Auth, ValnovanWebMethod.Post, parameters, true);
                if (result != null)
                {
                    finalResult = new AuthenticateResult();
                    finalResult.allow = result.authenticated;
                    finalResult.serviceTrustToken = result.serviceTrustToken;
                    finalResult.statusDescription = result.statusDescription;
                    finalResult.statusType = result.statusType;

                    // This is no longer in progress, it is finished.
                    finalResult.inProgress = false;
                }

                return finalResult;
            }

            /// <summary>
            /// The first of a two stage asynchronous authentication process for authenticating a user with the given device and authentication factor.
            /// </summary>
            /// <param name="userIdentity">The username to authenticate as.</param>
            /// <param name="factor">The type of authentication factor to use.</param>
            /// <param name="sourceIP">(optional) Null to send no IP, or the source of the IP address to send.</param>
            /// <param name="targetDeviceId">Required for the push and phone factors.  The device that will be used to authenticate.</param>
            /// <param name="passcode">The value supplied for the 'passcode' factor.  Can be left null if factor is not 'passcode'.</param>
            /// <param name="pushInfo">(optional) Null or information about the display of the destination device.</param>
            /// <returns>The transaction ID if successful.</returns>
            public string Authenticate_Start(UserIdentity userIdentity, Authentication.AuthenticationMethod factor, Authentication.ClientIpSource sourceIP, string targetDeviceId, string passcode, Authentication.PushParameters pushInfo)
            {
                string finalResult = null;
                // Passing false adds async=1, so the service returns a transaction ID instead of a
                // final answer. A null response gives a null ID, which
                // Authenticate_WaitForStatusChange rejects with ArgumentNullException.
                Dictionary<string, string> parameters = this.Authenticate_SetAndValidateParameters(userIdentity, factor, sourceIP, targetDeviceId, passcode, pushInfo, false);

                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }

                ResultAuthAsynchronous result = CallValnovanEndpoint<ResultAuthAsynchronous>(EndpointPath_Auth, ValnovanWebMethod.Post, parameters, true);
                if (result != null)
                {
                    finalResult = result.transactionId;
                }

                return finalResult;
            }

            /// <summary>
            /// The second part of a two step authentication process.  Waits for a status change of the transaction.
            /// </summary>
            /// <param name="transactionId">The identity of the transaction to poll.</param>
            /// <returns>The completed, or interim, result.</returns>
            public Authentication.AuthenticateResult Authenticate_WaitForStatusChange(string transactionId)
            {
                Authentication.AuthenticateResult finalResult = null;

                // An empty ID is rejected as well.
                if (String.IsNullOrEmpty(transactionId))
                {
                    throw new ArgumentNullException("transactionId");
                }
                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }

                CheckUpdateServerTime(NoTimeoutOverride);

                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters["txid"] = transactionId;

                // Status polling uses GET with the ID sent as txid.
                ResultAuthStatus result = CallValnovanEndpoint<ResultAuthStatus>(EndpointPath_AuthStatus, ValnovanWebMethod.Get, parameters, true);

                if (result != null)
                {
                    finalResult = new AuthenticateResult();
                    finalResult.allow = result.authenticated;
                    finalResult.serviceTrustToken = result.serviceTrustToken;
                    finalResult.statusDescription = result.statusDescription;
                    finalResult.statusType = result.statusType;

                    // If false, stop asking the server
                    finalResult.inProgress = result.inProgress;
                }

                return finalResult;
            }

            public Result<DateTime> GetServiceTimeNoThrow()
            {
                return CallValnovanMethodNoThrow(() =>
                {
                    return this.GetServiceTime();
                });
            }

            public Result<bool> IsServiceLicensedNoThrow()
            {
                return CallValnovanMethodNoThrow(() =>
                {
                    return IsServiceLicensed();
                });
            }

            public Result<System.Drawing.Image> GetLogoNoThrow()
            {
                return CallValnovanMethodNoThrow(() =>
                {
                    return this.GetLogo();
                });
            }

            public Result<System.Windows.Controls.Image> GetLogoWpfNoThrow()
            {
                return CallValnovanMethodNoThrow(() =>
                {
                    return this.GetLogoWpf();
                });
            }

            /// <summary>
            /// No-throw wrapper which calls EnrollUser.
            /// </summary>
            /// <param name="username">The name of the user to enroll.</param>
            /// <param name="enrollmentValidityPeriod">How long to allow the enrollment URL to be active before it expires, or <code>TimeSpan.Zero</code>to use the server default.</param>
            /// <returns>The result of the call.</returns>
            public Result<Authentication.ResultEnroll> EnrollUserNoThrow(string username, TimeSpan enrollmentValidityPeriod)
            {
                return CallValnovanMethodNoThrow(() =>
                {
                    return this.EnrollUser(username, enrollmentValidityPeriod);
                });
            }

            /// <summary>
            /// No-throw wrapper which calls EnrollRandomUser.
            /// </summary>
            /// <param name="enrollmentValidityPeriod">How long to allow the enrollment URL to be active before it expires, or <code>TimeSpan.Zero</code>to use the server default.</param>
            /// <returns>The result of the call.</returns>
            public Result<Authentication.ResultEnroll> EnrollRandomUserNoThrow(TimeSpan enrollmentValidityPeriod)
            {
                return CallValnovanMethodNoThrow(() =>
                {
                    return this.EnrollRandomUser(enrollmentValidityPeriod);
                });
            }

            /// <summary>
            /// No-throw wrapper which calls GetEnrollmentStatus.
            /// </summary>
            /// <param name="userID">The unique ID the service assigned to the user for whom the activation URL was created.</param>
            /// <param name="activationUrl">The activation URL that identifies the enrollment.</param>
            /// <returns>The result of the call.</returns>
            public Result<Authentication.EnrollmentStatus> GetEnrollmentStatusNoThrow(string userID, Uri activationUrl)
            {
                return CallValnovanMethodNoThrow(() =>
                {
                    return this.GetEnrollmentStatus(userID, activationUrl);
                });
            }

            /// <summary>
            /// No-throw wrapper which calls GetAuthenticationCapabilities.
            /// </summary>
            /// <param name="userIdentity">The username to get capabilities for.</param>
            /// <param name="sourceIP">(optional) Null to send no IP, or the source of the IP address to send.</param>
            /// <param name="serviceTrustToken">(optional) Null or a remembered authentication token.</param>
            /// <returns>The result of the call.</returns>
            public Result<Authentication.ResultAuthenticationCapabilities> GetAuthenticationCapabilitiesNoThrow(UserIdentity userIdentity, Authentication.ClientIpSource sourceIP, string serviceTrustToken)
            {
                return CallValnovanMethodNoThrow(() =>
                {
                    return this.GetAuthenticationCapabilities(userIdentity, sourceIP, serviceTrustToken);
                });
            }

            /// <summary>
            /// true only marks success; failures are carried in the Result.
            /// </summary>
            public Result<bool> RequestSmsPasscodesNoThrow(UserIdentity userIdentity, Authentication.ClientIpSource sourceIP, string targetDeviceId)
            {
                return CallValnovanMethodNoThrow(() =>
                {
                    this.RequestSmsPasscodes(userIdentity, sourceIP, targetDeviceId);
                    return true;
                });
            }

            /// <summary>
            /// No-throw wrapper which calls Authenticate.
            /// </summary>
            /// <param name="userIdentity">The username to authenticate as.</param>
            /// <param name="factor">The type of authentication factor to use.</param>
            /// <param name="sourceIP">(optional) Null to send no IP, or the source of the IP address to send.</param>
            /// <param name="targetDeviceId">Required for the push and phone factors.  The device that will be used to authenticate.</param>
            /// <param name="passcode">The value supplied for the 'passcode' factor.  Can be left null if factor is not 'passcode'.</param>
            /// <param name="pushInfo">(optional) Null or information about the display of the destination device.</param>
            /// <returns>The result of the call.</returns>
            public Result<AuthenticateResult> AuthenticateNoThrow(UserIdentity userIdentity, Authentication.AuthenticationMethod factor, Authentication.ClientIpSource sourceIP, string targetDeviceId, string passcode, Authentication.PushParameters pushInfo)
            {
                return CallValnovanMethodNoThrow(() =>
                {
                    return this.Authenticate(userIdentity, factor, sourceIP, targetDeviceId, passcode, pushInfo);
                });
            }

            /// <summary>
            /// No-throw wrapper which calls Authenticate_Start.
            /// </summary>
            /// <param name="userIdentity">The username to authenticate as.</param>
            /// <param name="factor">The type of authentication factor to use.</param>
            /// <param name="sourceIP">(optional) Null to send no IP, or the source of the IP address to send.</param>
            /// <param name="targetDeviceId">Required for the push and phone factors.  The device that will be used to authenticate.</param>
            /// <param name="passcode">The value supplied for the 'passcode' factor.  Can be left null if factor is not 'passcode'.</param>
            /// <param name="pushInfo">(optional) Null or information about the display of the destination device.</param>
            /// <returns>The result of the call.</returns>
            public Result<string> Authenticate_StartNoThrow(UserIdentity userIdentity, Authentication.AuthenticationMethod factor, Authentication.ClientIpSource sourceIP, string targetDeviceId, string passcode, Authentication.PushParameters pushInfo)
            {
                return CallValnovanMethodNoThrow(() =>
                {
                    return Authenticate_Start(userIdentity, factor, sourceIP, targetDeviceId, passcode, pushInfo);
                });
            }

            /// <summary>
            /// No-throw wrapper which calls Authenticate_WaitForStatusChange.
            /// </summary>
            /// <param name="transactionId">The ID of the transaction to poll.</param>
            /// <returns>The result of the call.</returns>
            public Result<AuthenticateResult> Authenticate_WaitForStatusChangeNoThrow(string transactionId)
            {
                return CallValnovanMethodNoThrow(() =>
                {
                    return Authenticate_WaitForStatusChange(transactionId);
                });
            }

            /// <summary>
            /// Sets common validated parameters for an authentication call.
            /// </summary>
            /// <param name="userIdentity">The username to authenticate as.</param>
            /// <param name="factor">The type of authentication factor to use.</param>
            /// <param name="sourceIP">(optional) Null to send no IP, or the source of the IP address to send.</param>
            /// <param name="targetDeviceId">Required for the push and phone factors.  The device that will be used to authenticate.</param>
            /// <param name="passcode">The value supplied for the 'passcode' factor.  Can be left null if factor is not 'passcode'.</param>
            /// <param name="pushInfo">(optional) Null or information about the display of the destination device.</param>
            /// <returns>The named/value pair strings that have been set.</returns>
            /// <param name="isSynchronous">Sychronous authentication (versus the two stage API).</param>
            private Dictionary<string, string> Authenticate_SetAndValidateParameters(UserIdentity userIdentity, Authentication.AuthenticationMethod factor, Authentication.ClientIpSource sourceIP, string targetDeviceId, string passcode, Authentication.PushParameters pushInfo, bool isSynchronous)
            {
                // The rules by factor: Auto sends device auto, and Push needs a device ID; only
                // these two carry push display information. Passcode needs a non-empty passcode.
                // Phone needs a device ID. Unrecognized throws ArgumentException.
                Dictionary<string, string> parameters = new Dictionary<string, string>();

                if (userIdentity == null)
                {
                    throw new ArgumentNullException("userIdentity");
                }
                if (String.IsNullOrWhiteSpace(userIdentity.identity))
                {
                    throw new ArgumentException("User identity is empty - identity field is null/whitespace", "userIdentity");
                }

                if (userIdentity.idType == UserIdentity.IdentityType.Username)
                {
                    parameters["username"] = userIdentity.identity;
                }
                else
                {
                    parameters["user_id"] = userIdentity.identity;
                }

                // The factor string comes from the enum's EnumMember value.
                parameters["factor"] = Util.Serialization.JsonEnumSerializer.GetStringForEnum<Authentication.AuthenticationMethod>(factor);

                if (factor == Authentication.AuthenticationMethod.Auto || factor == Authentication.AuthenticationMethod.Push)
                {
                    if (factor == Authentication.AuthenticationMethod.Push)
                    {
                        if (String.IsNullOrEmpty(targetDeviceId))
                        {
                            throw new ArgumentNullException("targetDeviceId", "Push method requires a target device ID");
                        }
                        parameters["device"] = targetDeviceId;
                    }
                    else
                    {
                        parameters["device"] = "auto";
                    }

                    if (pushInfo != null)
                    {
                        if (!String.IsNullOrEmpty(pushInfo.displayUserActionVerb))
                        {
                            parameters["type"] = pushInfo.displayUserActionVerb;
                        }

                        if (!String.IsNullOrEmpty(pushInfo.displayUsernameOverride))
                        {
                            parameters["display_username"] = pushInfo.displayUsernameOverride;
                        }

                        // An empty dictionary is left out.
                        if (pushInfo.additionalDisplayInfo != null && pushInfo.additionalDisplayInfo.Count > 0)
                        {
                            parameters["pushinfo"] = SerializeParameters(pushInfo.additionalDisplayInfo);
                        }
                    }
                }
                else if (factor == Authentication.AuthenticationMethod.Passcode)
                {
                    if (String.IsNullOrEmpty(passcode))
                    {
                        throw new ArgumentNullException("passcode", "Passcode method requires a passcode");
                    }

                    parameters["passcode"] = passcode;
                }
                else if (factor == Authentication.AuthenticationMethod.Phone)
                {
                    if (String.IsNullOrEmpty(targetDeviceId))
                    {
                        throw new ArgumentNullException("targetDeviceId", "Phone method requires a target device ID");
                    }
                    parameters["device"] = targetDeviceId;
                }
                else
                {
                    throw new ArgumentException("Invalid authentication method", "factor");
                }

                // The two-stage API asks for asynchronous handling. The synchronous form waits for
                // the final answer.
                if (!isSynchronous)
                {
                    parameters["async"] = "1";
                }

                // Make sure the server time is updated, even though we don't use the return.
                if (this.configuration != null)
                {
                    this.CheckUpdateServerTime(NoTimeoutOverride);
                }

                // Read after the time check above, because an Automatic source relies on the
                // address the service reported.
                string clientIpString = this.GetSourceIpString(sourceIP);
                if (clientIpString != null)
                {
                    parameters["ipaddr"] = clientIpString;
                }

                return parameters;
            }

            private string GetSourceIpString(ClientIpSource ipSource)
            {
                // Null and None both send no address. Automatic uses the address the service
                // reported, refreshes once if it is not known yet, and sends nothing if it is
                // still unknown. Specified sends its own address.
                if (ipSource == null)
                {
                    return null;
                }

                if (ipSource.sourceType == ClientIpSource.SpecifierType.Automatic)
                {
                    if (this.clientIpAddress != null)
                    {
                        return this.clientIpAddress.ToString();
                    }
                    else
                    {
                        Util.Logger.globalLogger.WriteLine("Automatic IP not yet determined, obtaining...");
                        this.CheckUpdateServerTime(NoTimeoutOverride);

                        if (this.clientIpAddress != null)
                        {
                            return this.clientIpAddress.ToString();
                        }
                        else
                        {
                            Util.Logger.globalLogger.WriteLine("WARNING:  Could not determine IP automatically");
                        }
                    }
                }
                else if (ipSource.sourceType == ClientIpSource.SpecifierType.Specified)
                {
                    return ipSource.specifiedIp.ToString();
                }

                return null;
            }
        }
    }
}
