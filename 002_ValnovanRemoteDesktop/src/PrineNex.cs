/*
 * Issues and checks single-use sign-on tickets for remote desktop connections. A caller holding
 * the service request token asks for an RDP file by name, and the signed-in web user gets that
 * file's text with a fresh random ticket. The ticket is kept in memory with the user, the file's
 * gateway and server, the caller's address and an expiry. Later calls look the ticket up:
 * GetTicketUserInfo returns its user name, and VerifyTicket compares the presented connection
 * details and marks a passing ticket redeemed. Both sign their answers with the configured HMAC
 * key, and all of this state lives in one lazily built instance whose settings come from
 * appSettings.
 */
namespace ValnovanIisHttpMod
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.Web;
    using System.Web.Configuration;
    using System.Web.Hosting;
    using Valnovan;
    using Valnovan.RemoteDesktop;

    /// <summary>
    /// The sign-on service behind PrineNexCallReceiver: hands out RDP files with single-use
    /// sign-on tickets for the signed-in user, and checks those tickets for the gateway. Its
    /// settings are the site's appSettings (see the example Web.config).
    /// </summary>
    public class PrineNex : IValnovanSingleSignOn, ISsoSource, ISsoVerification
    {
        public const string WEB_SERVICE_NAMESPACE = "http://valnovan.com/RemoteDesktop/SingleSignOn";

        /// <summary>
        /// Lazy&lt;T&gt; built from a factory creates the instance once even when several threads
        /// ask at the same time. An exception from the constructor, such as an unparsable setting,
        /// is cached and rethrown on every later access.
        /// </summary>
        private static readonly Lazy<PrineNex> runningInstance = new Lazy<PrineNex>( () => new PrineNex() );

        /// <summary>
        /// The one instance of the service, made from the settings on first use.
        /// </summary>
        public static PrineNex RunningInstance
        {
            get { return runningInstance.Value; }
        }

        /// <summary>
        /// What a ticket was issued for: the user, and the connection named by its RDP file.
        /// </summary>
        private class Ticket
        {
            public string userName;
            /// <summary>
            /// Holds the SID string of a Windows sign-in, and is null for any other identity type.
            /// </summary>
            public string userSidSddl;
            public string gatewayMachineName;
            public string targetServer;
            public string clientIP;
            /// <summary>
            /// Set at issue to the current UTC time plus ticketLifetime; VerifyTicket refuses the
            /// ticket once the clock passes it.
            /// </summary>
            public DateTime expiresUtc;
            /// <summary>
            /// Set only by a passing VerifyTicket while it holds the lock on this Ticket, so a
            /// ticket can pass verification at most once.
            /// </summary>
            public bool redeemed;
        }

        /// <summary>
        /// Keyed by the 64-character hex ticket text, so issuing and lookups can run concurrently
        /// without a lock. While an entry stays here, a redeemed or expired ticket is still found
        /// and reported with that reason rather than as NotRecognized.
        /// </summary>
        private readonly ConcurrentDictionary<string, Ticket> tickets = new ConcurrentDictionary<string, Ticket>();
        private readonly string rdpFileFolder;
        private readonly string serviceRequestToken;
        private readonly string hmacKey;
        private readonly TimeSpan ticketLifetime;
        private readonly string ssoCookieName;

        private PrineNex()
        {
            string folder = WebConfigurationManager.AppSettings[ "ValnovanRdpFileFolder" ];
            // A value starting with "~" is app-relative and is mapped to a physical folder under
            // the site, so "~/App_Data/rdp" resolves inside the application. Any other value is
            // used as given.
            rdpFileFolder = folder.StartsWith( "~" ) ? HostingEnvironment.MapPath( folder ) : folder;
            serviceRequestToken = WebConfigurationManager.AppSettings[ "ValnovanServiceRequestToken" ];
            hmacKey = WebConfigurationManager.AppSettings[ "ValnovanHmacKey" ];
            // The setting is whole seconds, so "300" gives five minutes. int.Parse throws on a
            // missing or non-numeric value.
            ticketLifetime = TimeSpan.FromSeconds( int.Parse( WebConfigurationManager.AppSettings[ "ValnovanTicketLifetimeSeconds" ] ) );
            ssoCookieName = WebConfigurationManager.AppSettings[ "ValnovanSsoCookieName" ];
        }

        private void CheckServiceRequestToken( string checkServiceRequestToken )
        {
            // With no token configured, every call fails, even one that passes null. The
            // comparison is ordinal and case-sensitive.
            if( serviceRequestToken == null || checkServiceRequestToken != serviceRequestToken )
            {
                throw new UnauthorizedAccessException( "The service request token is not valid." );
            }
        }

        private string[] GetRdpFiles()
        {
            // Only files directly in the folder are returned, as full paths.
            return Directory.GetFiles( rdpFileFolder, "*.rdp" );
        }

        /// <summary>
        /// The value of an RDP file setting such as "full address:s:server", or null.
        /// </summary>
        private static string GetRdpSetting( string rdpFileContents, string settingName )
        {
            string prefix = settingName + ":s:";
            // Lines are split on '\n' and trimmed, so files with CRLF endings work too, and the
            // first line whose start matches the prefix in any case wins. For "full address" the
            // prefix is "full address:s:", and the line "full address:s:host1:3389" yields
            // "host1:3389".
            string line = rdpFileContents.Split( '\n' ).Select( text => text.Trim() ).FirstOrDefault( text => text.StartsWith( prefix, StringComparison.OrdinalIgnoreCase ) );
            return line == null ? null : line.Substring( prefix.Length );
        }

        public Result<AuthorizedRdpFile> GetValnovanAuthorizedRdpFile( string fileNodeName, string checkServiceRequestToken )
        {
            // Every failure below is caught and recorded on this result instead of being thrown to
            // the caller.
            Result<AuthorizedRdpFile> result = Result<AuthorizedRdpFile>.GetDefaultResult();
            try
            {
                CheckServiceRequestToken( checkServiceRequestToken );
                HttpContext context = HttpContext.Current;
                // The user comes from the current HTTP request, so this must run where
                // HttpContext.Current is set.
                IIdentity user = context.User == null ? null : context.User.Identity;
                if( user == null || !user.IsAuthenticated )
                {
                    throw new UnauthorizedAccessException( "The caller is not signed in." );
                }

                // Matching compares file names only, ignoring case, so a name that contains
                // directory parts matches no file.
                string path = GetRdpFiles().FirstOrDefault( file => Path.GetFileName( file ).Equals( fileNodeName, StringComparison.OrdinalIgnoreCase ) );
                if( path == null )
                {
                    throw new FileNotFoundException( string.Format( "No RDP file named {0}.", fileNodeName ), fileNodeName );
                }
                string contents = File.ReadAllText( path );

                // 32 random bytes become 64 uppercase hex digits. BitConverter writes two digits
                // per byte joined by dashes, which Replace removes, so bytes 0x0A,0xFF give
                // "0A-FF" and then "0AFF".
                byte[] ticketBytes = new byte[ 32 ];
                using( RandomNumberGenerator random = RandomNumberGenerator.Create() )
                {
                    random.GetBytes( ticketBytes );
                }
                string ticket = BitConverter.ToString( ticketBytes ).Replace( "-", "" );
                WindowsIdentity windowsUser = user as WindowsIdentity;
                // The gateway and target come from the file's "gatewayhostname" and "full address"
                // lines. They are null when the file lacks those lines, and VerifyTicket then
                // skips those checks.
                tickets[ ticket ] = new Ticket
                {
                    userName = user.Name,
                    userSidSddl = windowsUser == null || windowsUser.User == null ? null : windowsUser.User.Value,
                    gatewayMachineName = GetRdpSetting( contents, "gatewayhostname" ),
                    targetServer = GetRdpSetting( contents, "full address" ),
                    clientIP = context.Request.UserHostAddress,
                    expiresUtc = DateTime.UtcNow.Add( ticketLifetime )
                };

                // The ticket is stored before it is returned, so it can be verified as soon as the
                // caller holds it.
                result = new Result<AuthorizedRdpFile>( new AuthorizedRdpFile( contents, ssoCookieName, ticket ), true, 0, null );
            }
            catch( Exception failure )
            {
                result.SetErrorInfo( failure );
            }
            return result;
        }

        public Result<string> RdpContentsToSourceFilename( string rdpFileContents, string checkServiceRequestToken )
        {
            Result<string> result = Result<string>.GetDefaultResult();
            try
            {
                CheckServiceRequestToken( checkServiceRequestToken );
                // Line endings are normalized on both sides, so a file saved with CRLF matches
                // text sent with LF. Apart from that the match is exact, so any changed character
                // finds no file. The .rdp files are read one by one until the first match.
                string wanted = rdpFileContents.Replace( "\r\n", "\n" );
                string path = GetRdpFiles().FirstOrDefault( file => File.ReadAllText( file ).Replace( "\r\n", "\n" ) == wanted );
                if( path == null )
                {
                    throw new FileNotFoundException( "No RDP file holds this text." );
                }
                // Only the bare file name is returned, which is the form
                // GetValnovanAuthorizedRdpFile accepts as fileNodeName.
                result = new Result<string>( Path.GetFileName( path ), true, 0, null );
            }
            catch( Exception failure )
            {
                result.SetErrorInfo( failure );
            }
            return result;
        }

        public SecureResult<string> GetTicketUserInfo( string ticketToCheck )
        {
            SecureResult<string> result = SecureResult<string>.GetDefaultResult();
            Ticket ticket;
            // Only the ticket's presence is checked here; expiry and redemption are judged in
            // VerifyTicket.
            if( ticketToCheck != null && tickets.TryGetValue( ticketToCheck, out ticket ) )
            {
                result = new SecureResult<string>( ticket.userName, true, 0, null );
            }
            else
            {
                result.SetErrorInfo( new ArgumentException( "The ticket is not recognized.", "ticketToCheck" ) );
            }
            // An error result is signed as well as a success, using this machine's name and the
            // configured key.
            result.SignResult( Environment.MachineName, hmacKey );
            return result;
        }

        public SecureResult<TicketAuthorizationResult> VerifyTicket( string ticketToCheck, string checkUserSidSddl, string checkGatewayMachineName, string checkTargetServer, string checkClientIP )
        {
            TicketAuthorizationResult authorization = new TicketAuthorizationResult();
            Ticket ticket;
            // A null or unknown ticket is reported as NotRecognized, and no field checks are made.
            if( ticketToCheck == null || !tickets.TryGetValue( ticketToCheck, out ticket ) )
            {
                authorization.invalidReason = TicketAuthorizationResult.InvalidReason.NotRecognized;
            }
            else
            {
                // The lock makes check-then-redeem one step, so two concurrent verifications of
                // the same ticket cannot both see redeemed as false.
                lock( ticket )
                {
                    // The user is held by SID where the sign-in gave one, and by name otherwise.
                    CheckField( ticket.userSidSddl ?? ticket.userName, checkUserSidSddl, TicketAuthorizationResult.ValidationFailureFields.User, authorization );
                    CheckField( ticket.gatewayMachineName, checkGatewayMachineName, TicketAuthorizationResult.ValidationFailureFields.GatewayMachineName, authorization );
                    CheckField( ticket.targetServer, checkTargetServer, TicketAuthorizationResult.ValidationFailureFields.TargetServer, authorization );
                    CheckField( ticket.clientIP, checkClientIP, TicketAuthorizationResult.ValidationFailureFields.ClientIP, authorization );

                    // The reasons take precedence in this order: redeemed, then expired, then
                    // field mismatch. A redeemed ticket with a wrong client IP reports
                    // AlreadyRedeemed, although its ClientIP flag is still set above.
                    if( ticket.redeemed )
                    {
                        authorization.invalidReason = TicketAuthorizationResult.InvalidReason.AlreadyRedeemed;
                    }
                    else if( DateTime.UtcNow > ticket.expiresUtc )
                    {
                        authorization.invalidReason = TicketAuthorizationResult.InvalidReason.Expired;
                    }
                    else if( authorization.validationFailureFields != TicketAuthorizationResult.ValidationFailureFields.None )
                    {
                        authorization.invalidReason = TicketAuthorizationResult.InvalidReason.ValidationFailure;
                    }
                    else
                    {
                        authorization.isValid = true;
                        // Redemption happens only when every check passes, so a failed attempt
                        // leaves the ticket usable until it expires.
                        ticket.redeemed = true;
                    }
                }
            }
            // The verdict travels in authorization's isValid and invalidReason; the result that
            // wraps it is built the same way for a refusal as for an acceptance.
            SecureResult<TicketAuthorizationResult> result = new SecureResult<TicketAuthorizationResult>( authorization, true, 0, null );
            result.SignResult( Environment.MachineName, hmacKey );
            return result;
        }

        /// <summary>
        /// A field the ticket holds must match the one presented; one it does not hold is not
        /// checked.
        /// </summary>
        private static void CheckField( string held, string presented, TicketAuthorizationResult.ValidationFailureFields field, TicketAuthorizationResult authorization )
        {
            // A null or empty held value means that field is not checked. Mismatches are ORed into
            // the flags, so several fields can be reported at once.
            if( !string.IsNullOrEmpty( held ) && !held.EqualsNoCase( presented ) )
            {
                authorization.validationFailureFields |= field;
            }
        }
    }
}
