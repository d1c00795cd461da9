/*
 * Tests the authentication client against a local service on the port StandInPort gives. Each test
 * builds a Configuration with NewConfiguration, initializes a Client with it and disposes both the
 * client and any transaction. The first tests make single service calls and check the results, the
 * error codes and what the failure policies decide. The transaction tests create a push
 * transaction with StartPush, drive it with Wait, the Start methods or Cancel, and poll its state
 * with WaitUntil and WaitForState, since it moves on by itself after these calls return.
 */
using System;
using System.Net;
using Xunit;
using static Valnovan.Authentication;

namespace Valnovan.Tests
{
    /// <summary>
    /// The client against the authentication service stand-in (stubs/auth_service.py), which
    /// .ci/test starts with the users of stubs/users.json.
    /// </summary>
    public class AuthenticationClientTests
    {
        /// <summary>
        /// The integration id and secret the service accepts; NewConfiguration uses this secret
        /// unless given another.
        /// </summary>
        public const string IntegrationId = "DIXXXXXXXXXXXXXXXXXX";
        public const string IntegrationSecret = "standinsecret";
        /// <summary>
        /// Read once when the class is first used; a value that is not a number fails every test
        /// here.
        /// </summary>
        public static readonly int StandInPort = int.Parse(Environment.GetEnvironmentVariable("VALNOVAN_STANDIN_PORT") ?? "18443");

        /// <summary>
        /// A port of 0 means StandInPort, so a caller cannot ask for port 0 itself.
        /// </summary>
        internal static Configuration NewConfiguration(string secret = IntegrationSecret, int port = 0)
        {
            return new Configuration
            {
                apiHostname = "localhost", connectViaPort = port == 0 ? StandInPort : port, integrationId = IntegrationId,
                integrationSecret = secret, agentString = "Tests", totalTimeout = 10000, getCapabilitiesTimeout = 10000
            };
        }

        private static Client NewClient(Configuration configuration = null)
        {
            Client client = new Client();
            // Initialize must run before any service call; without a configuration the defaults
            // are used.
            client.Initialize(configuration ?? NewConfiguration());
            return client;
        }

        [Fact]
        public void EachServiceCallAnswers()
        {
            using (Client client = NewClient())
            {
                // A one-minute margin allows for drift between the service's clock and this
                // machine's.
                Assert.True(Math.Abs((client.GetServiceTimeUtc() - DateTime.UtcNow).TotalMinutes) < 1);
                Assert.True(client.IsServiceLicensed());
                Assert.Equal(1, client.GetLogo().Width);

                ResultEnroll enrollment = client.EnrollUser("newuser", TimeSpan.FromHours(1));
                Assert.Equal("newuser", enrollment.username);
                // The id and URL returned by the enrollment are the ones the status query needs.
                Assert.Equal(EnrollmentStatus.Waiting, client.GetEnrollmentStatus(enrollment.valnovanUserId, enrollment.mobileEnrollmentUrl));

                ResultAuthenticationCapabilities capabilities = client.GetAuthenticationCapabilities(UserIdentity.CreateUsername("alice"), ClientIpSource.None, null);
                Assert.Equal(PreauthResult.KnownAndCanAuthenticate, capabilities.preauthResult);
                Assert.True(capabilities.devices[0].supportsPush);
                Assert.Equal('1', capabilities.devices[0].expectedSmsPasscodeStartingNumber);
                // The same call gives a known user the verdict that they can authenticate and an
                // unknown one the verdict that they are allowed.
                Assert.Equal(PreauthResult.NotKnownAndAllowed, client.GetAuthenticationCapabilities(UserIdentity.CreateUsername("nobody"), ClientIpSource.None, null).preauthResult);

                AuthenticateResult allowed = client.Authenticate(UserIdentity.CreateUsername("alice"), AuthenticationMethod.Passcode, ClientIpSource.None, null, "123456", null);
                Assert.True(allowed.allow);
                Assert.Equal(AuthenticationStatus.Allow, allowed.statusType);

                // The NoThrow form reports the outcome in succeeded and error instead of throwing.
                Assert.True(client.RequestSmsPasscodesNoThrow(UserIdentity.CreateUsername("alice"), ClientIpSource.None, "DPALICE1").succeeded);
                // Dave's phone takes no text messages.
                Exception refused = client.RequestSmsPasscodesNoThrow(UserIdentity.CreateUsername("dave"), ClientIpSource.None, "DPDAVE1").error;
                // Assert.IsType checks the exact type and returns the cast exception, so its
                // methodErrorCode can be read.
                Assert.Equal(40002UL, Assert.IsType<ValnovanMethodFailedException>(refused).methodErrorCode);
            }
        }

        [Fact]
        public void AWrongSecretIsRefusedWithTheServiceError()
        {
            using (Client client = NewClient(NewConfiguration("wrongsecret")))
            {
                var failure = Assert.Throws<ValnovanMethodFailedException>(() => client.IsServiceLicensed());
                Assert.Equal(40103UL, failure.methodErrorCode);
            }
        }

        [Fact]
        public void AFailedAuthenticationEndsInThePolicysVerdictOrItsFailure()
        {
            // The service refuses a device that the user does not have: a method failure.
            Configuration open = NewConfiguration();
            // With FailOpen the method failure becomes an allow, and setByRemotingFailurePolicy
            // marks it as the policy's verdict.
            open.failPolicy = FailOpen;
            using (Client client = NewClient(open))
            {
                AuthenticateResult allowed = client.Authenticate(UserIdentity.CreateUsername("alice"), AuthenticationMethod.Push, ClientIpSource.None, "DPNONE1", null, null);
                Assert.True(allowed.allow);
                Assert.True(allowed.setByRemotingFailurePolicy);
            }
            Configuration undecided = NewConfiguration();
            // With all four arguments zero, the same failure is expected to reach the caller as an
            // exception.
            undecided.failPolicy = new CommunicationFailurePolicy_ByType(0, 0, 0, 0);
            using (Client client = NewClient(undecided))
            {
                Assert.Throws<ValnovanMethodFailedException>(() => client.Authenticate(UserIdentity.CreateUsername("alice"), AuthenticationMethod.Push, ClientIpSource.None, "DPNONE1", null, null));
            }
        }

        [Fact]
        public void ACapturedCallSurvivesSerialization()
        {
            var request = (HttpWebRequest)WebRequest.Create($"https://localhost:{StandInPort}/auth/v2/ping");
            request.Method = "POST";
            byte[] body = System.Text.Encoding.UTF8.GetBytes("a=1");
            // The body must be written and the stream closed before the response can be read.
            using (System.IO.Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            using (var buffer = new System.IO.MemoryStream())
            {
                // The fields read back after the round trip show that the reply to the call came
                // through serialization.
                formatter.Serialize(buffer, new WebMethodFailure(request, System.Text.Encoding.UTF8));
                buffer.Position = 0;
                var read = (WebMethodFailure)formatter.Deserialize(buffer);
                Assert.Equal(HttpStatusCode.OK, read.responseServerStatusCode);
                Assert.Contains("\"time\"", read.responseText);
                Assert.Equal(System.Text.Encoding.UTF8, read.requestTextEncoding);
            }
        }

        [Fact]
        public void AWrongPasscodeIsDenied()
        {
            using (Client client = NewClient())
            {
                // Same user and method as the allowed call above; only the passcode differs.
                AuthenticateResult denied = client.Authenticate(UserIdentity.CreateUsername("alice"), AuthenticationMethod.Passcode, ClientIpSource.None, null, "000000", null);
                Assert.False(denied.allow);
                Assert.Equal(AuthenticationStatus.Deny, denied.statusType);
            }
        }

        private static void WaitUntil(Func<bool> condition)
        {
            // Up to 200 polls 50 ms apart, about ten seconds; it returns quietly on timeout and
            // leaves the check to the caller.
            for (int i = 0; i < 200 && !condition(); i++)
            {
                System.Threading.Thread.Sleep(50);
            }
        }

        private static void WaitForState(AuthenticateTransaction transaction, AuthenticateTransaction.State state)
        {
            WaitUntil(() => transaction.state == state);
            // The assert after the wait reports the actual state when the wait ran out.
            Assert.Equal(state, transaction.state);
        }

        private static AuthenticateTransaction StartPush(Client client, string username)
        {
            AuthenticateTransaction transaction = new AuthenticateTransaction(client, UserIdentity.CreateUsername(username), ClientIpSource.None, null, null);
            transaction.factor = AuthenticationMethod.Push;
            // The device id is built from the username: "alice" gives "DPALICE1", as in the SMS
            // call above.
            transaction.targetDeviceId = "DP" + username.ToUpperInvariant() + "1";
            return transaction;
        }

        [Fact]
        public void ATransactionRunsFromReadyToDone()
        {
            using (Client client = NewClient())
            using (AuthenticateTransaction transaction = StartPush(client, "alice"))
            {
                // The status that a caller woken by the end of inProgress reads.
                AuthenticationStatus? statusWhenDone = null;
                // Subscribed before Wait so that the handler is in place when inProgress falls.
                transaction.authenticationResult.PropertyChanged += (sender, args) =>
                {
                    if (args.PropertyName == "inProgress" && !transaction.authenticationResult.inProgress)
                    {
                        statusWhenDone = transaction.authenticationResult.statusType;
                    }
                };
                Assert.True(transaction.Wait(TimeSpan.FromSeconds(30)));
                // The test does not assert Done as soon as Wait returns, so the state is polled.
                WaitForState(transaction, AuthenticateTransaction.State.Done);
                Assert.Equal(AuthenticationStatus.Allow, statusWhenDone);
                Assert.True(transaction.authenticationResult.allow);
                // The first update is the push still in progress, before the final verdict.
                Assert.True(transaction.authenticationStatusUpdates[0].inProgress);
                Assert.Equal(AuthenticationStatus.Pushed, transaction.authenticationStatusUpdates[0].statusType);
            }
        }

        [Fact]
        public void WaitEndsWithTheCapabilitiesWhenTheyEndTheTransaction()
        {
            using (Client client = NewClient())
            using (AuthenticateTransaction transaction = StartPush(client, "carol"))
            {
                // Carol is bypassed, so the capabilities allow her and end the transaction.
                Assert.True(transaction.Wait(TimeSpan.FromSeconds(30)));
                Assert.True(transaction.authenticationResult.allow);
                // Waiting again, on a transaction no longer Ready, fails at once.
                var again = System.Threading.Tasks.Task.Run(() => transaction.Wait(TimeSpan.MaxValue));
                Assert.True(again.Wait(TimeSpan.FromSeconds(10)));
                Assert.False(again.Result);
                // The failed second Wait leaves this exception in failureException.
                Assert.IsType<InvalidOperationException>(transaction.failureException);
            }
        }

        [Fact]
        public void CancelEndsTheWorkerThatWaitsForTheStatus()
        {
            using (Client client = NewClient())
            using (AuthenticateTransaction transaction = StartPush(client, "erin"))
            {
                // Erin never answers, so the worker waits on the status until the cancel.
                transaction.cancelStopsCurrentAuthenticationBeforeDone = false;
                // The stages are started by hand here: capabilities first, then the authentication
                // once the transaction waits for it.
                transaction.StartGetCapabilities();
                WaitForState(transaction, AuthenticateTransaction.State.WaitingForAuthenticationRequest);
                transaction.StartAuthentication();
                WaitUntil(() => transaction.authenticationResult.statusType == AuthenticationStatus.Pushed);
                Assert.Equal(AuthenticationStatus.Pushed, transaction.authenticationResult.statusType);
                // Reads the private field by its name; renaming that field makes GetField return
                // null and this line throw.
                var worker = (Util.AbortableBackgroundWorker)typeof(AuthenticateTransaction).GetField("workerThread", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(transaction);
                transaction.Cancel();
                // The worker thread must end within 30 seconds of the cancel.
                Assert.True(worker.workerThread.Join(TimeSpan.FromSeconds(30)));
                Assert.Equal(AuthenticateTransaction.State.Done, transaction.state);
                Assert.False(transaction.authenticationResult.allow);
            }
        }

        [Fact]
        public void ADeniedTransactionWaitsForAnotherTryUntilCancelled()
        {
            using (Client client = NewClient())
            using (AuthenticateTransaction transaction = StartPush(client, "dave"))
            {
                Assert.True(transaction.Wait(TimeSpan.FromSeconds(30)));
                // A deny does not end the transaction: it goes back to waiting for a request until
                // Cancel ends it.
                WaitForState(transaction, AuthenticateTransaction.State.WaitingForAuthenticationRequest);
                Assert.False(transaction.authenticationResult.allow);
                Assert.Equal(AuthenticationStatus.Deny, transaction.authenticationResult.statusType);
                transaction.Cancel();
                WaitForState(transaction, AuthenticateTransaction.State.Done);
                Assert.False(transaction.authenticationResult.allow);
            }
        }

        private static AuthenticateResult RunUnreachable(Configuration configuration)
        {
            using (Client client = NewClient(configuration))
            using (AuthenticateTransaction transaction = StartPush(client, "alice"))
            {
                // The capabilities call fails, so the transaction ends without a second stage.
                transaction.Wait(TimeSpan.FromSeconds(30));
                WaitForState(transaction, AuthenticateTransaction.State.Done);
                return transaction.authenticationResult;
            }
        }

        [Fact]
        public void AnUnreachableServiceFollowsTheFailPolicy()
        {
            // Port 0 lets the system pick a free port; stopping the listener at once leaves
            // nothing listening there.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Configuration open = NewConfiguration(port: closedPort);
            // No failPolicy is set here, and the assertions expect an allow set by the policy.
            AuthenticateResult allowed = RunUnreachable(open);
            Assert.True(allowed.allow);
            Assert.True(allowed.setByRemotingFailurePolicy);

            Configuration secure = NewConfiguration(port: closedPort);
            // FailSecure turns the same failure into a deny, still marked as the policy's verdict.
            secure.failPolicy = FailSecure;
            AuthenticateResult denied = RunUnreachable(secure);
            Assert.False(denied.allow);
            Assert.True(denied.setByRemotingFailurePolicy);
        }
    }
}
