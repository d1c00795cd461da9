namespace ValnovanIisHttpMod
{
    using Valnovan.RemoteDesktop;

    /// <summary>
    /// The connection-file calls of the sign-on service: an RDP file with a sign-on ticket, and the
    /// way back from a file's text to its name.
    /// </summary>
    public interface IValnovanSingleSignOn
    {
        Result<AuthorizedRdpFile> GetValnovanAuthorizedRdpFile( string fileNodeName, string checkServiceRequestToken );

        Result<string> RdpContentsToSourceFilename( string rdpFileContents, string checkServiceRequestToken );
    }

    /// <summary>
    /// Tells who a ticket was issued to.
    /// </summary>
    public interface ISsoSource
    {
        SecureResult<string> GetTicketUserInfo( string ticketToCheck );
    }

    /// <summary>
    /// Checks a ticket against the connection it is presented for, and redeems it.
    /// </summary>
    public interface ISsoVerification
    {
        SecureResult<TicketAuthorizationResult> VerifyTicket( string ticketToCheck, string checkUserSidSddl, string checkGatewayMachineName, string checkTargetServer, string checkClientIP );
    }
}
