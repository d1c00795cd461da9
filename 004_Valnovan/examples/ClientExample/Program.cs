/*
 * Exercises the client library against a live service. It builds a configuration from the command
 * line, then makes each call once in turn and prints one labelled line per call. The calls follow
 * a sign-in: service time, licence check, logo, a throwaway enrollment, preauth, a synchronous
 * push, SMS passcodes, an asynchronous push polled twice, and finally an AuthenticateTransaction
 * waited on for up to 60 seconds. Exit code 2 means the argument count was wrong, and 0 means the
 * run reached its end.
 */
using System;
using Valnovan;
using static Valnovan.Authentication;

/// <summary>
/// The client library's example: runs each call of the authentication service once against the
/// service at the address given, then a whole authentication transaction with a push.
/// Usage: ClientExample.exe HOST PORT IKEY SKEY [USERNAME PUSH_DEVICE_ID]
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        // Only 4 or 6 arguments are accepted; with 4, the default user "alice" and device
        // "DPALICE1" are used.
        if (args.Length != 4 && args.Length != 6)
        {
            Console.WriteLine("Usage: ClientExample.exe HOST PORT IKEY SKEY [USERNAME PUSH_DEVICE_ID]");
            return 2;
        }
        string username = args.Length == 6 ? args[4] : "alice";
        string deviceId = args.Length == 6 ? args[5] : "DPALICE1";
        // int.Parse throws on a non-numeric PORT, which ends the program with an exception rather
        // than the usage text.
        Configuration configuration = new Configuration
        {
            apiHostname = args[0], connectViaPort = int.Parse(args[1]), integrationId = args[2], integrationSecret = args[3],
            agentString = ClientBaseConfiguration.CreateAgentStringProductVersion("ValnovanClientExample")
        };
        UserIdentity user = UserIdentity.CreateUsername(username);
        using (Client client = new Client())
        {
            // Initialize is called before any other call on the client.
            client.Initialize(configuration);
            Console.WriteLine("ping:          service time {0:u}", client.GetServiceTimeUtc());
            Console.WriteLine("check:         licensed {0}", client.IsServiceLicensed());
            System.Drawing.Image logo = client.GetLogo();
            Console.WriteLine("logo:          {0}", logo == null ? "none" : logo.Width + "x" + logo.Height + " image");
            // A random suffix of eight hex digits, such as "example-3f9a12bc", keeps each run's
            // enrollment name distinct.
            ResultEnroll enrollment = client.EnrollUser("example-" + Guid.NewGuid().ToString("N").Substring(0, 8), TimeSpan.FromHours(1));
            Console.WriteLine("enroll:        {0} ({1}), activation {2}", enrollment.username, enrollment.valnovanUserId, enrollment.mobileEnrollmentUrl);
            Console.WriteLine("enroll_status: {0}", client.GetEnrollmentStatus(enrollment.valnovanUserId, enrollment.mobileEnrollmentUrl));
            ResultAuthenticationCapabilities capabilities = client.GetAuthenticationCapabilities(user, ClientIpSource.None, null);
            Console.WriteLine("preauth:       {0} ({1}), {2} device(s)", capabilities.preauthResult, capabilities.statusMessage, capabilities.devices == null ? 0 : capabilities.devices.Length);
            Print("auth push:    ", client.Authenticate(user, AuthenticationMethod.Push, ClientIpSource.None, deviceId, null, null));
            // The NoThrow variant reports failure in its result, so a failed SMS request prints
            // its error and the run goes on.
            Result<bool> sms = client.RequestSmsPasscodesNoThrow(user, ClientIpSource.None, deviceId);
            Console.WriteLine("auth sms:      {0}", sms.succeeded ? "passcodes sent to " + deviceId : "failed, " + sms.error.Message);
            string transactionId = client.Authenticate_Start(user, AuthenticationMethod.Push, ClientIpSource.None, deviceId, null, null);
            Console.WriteLine("auth async:    txid {0}", transactionId);
            // The same txid is waited on twice, and each status returned is printed.
            Print("auth_status:  ", client.Authenticate_WaitForStatusChange(transactionId));
            Print("auth_status:  ", client.Authenticate_WaitForStatusChange(transactionId));

            using (AuthenticateTransaction transaction = new AuthenticateTransaction(client, user, ClientIpSource.None, null, null))
            {
                transaction.factor = AuthenticationMethod.Push;
                transaction.targetDeviceId = deviceId;
                // Wait reports whether the transaction completed within 60 seconds; its state and
                // result are printed either way.
                bool completed = transaction.Wait(TimeSpan.FromSeconds(60));
                Console.WriteLine("transaction:   completed {0}, state {1}", completed, transaction.state);
                Print("              ", transaction.authenticationResult);
            }
        }
        return 0;
    }

    private static void Print(string label, AuthenticateResult result)
    {
        // The in-progress marker tells an unfinished status apart from a final one.
        Console.WriteLine("{0} allow {1}, status {2} ({3}){4}", label, result.allow, result.statusType, result.statusDescription, result.inProgress ? ", in progress" : "");
    }
}
