/*
 * Signs in to the example remote desktop site over HTTP and calls its JSON web service. It checks
 * the RDP file the service hands out, the single-use ticket in it, the signed user info, and the
 * errors that wrong calls return. One host fixture serves the site for the whole class. Each test
 * instance has its own cookie container, so every test starts signed out, and SignIn's session
 * cookie carries over to later calls. Post sends and reads the raw body, Call wraps it for the
 * service, and Ticket, Verify and Field pull values out of the answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace Valnovan.Tests
{
    /// <summary>
    /// The example site of 002 served through nginx and fastcgi-mono-server4 by serve-aspnet.sh.
    /// </summary>
    public sealed class RemoteDesktopSignOnHost : IDisposable
    {
        /// <summary>
        /// Serve is given Port + 1 as its second port, so both 18090 and 18091 are used.
        /// </summary>
        public const int Port = 18090;
        private readonly string work = Path.Combine(Path.GetTempPath(), "rdweb-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// One application at the root path; Serve polls /Login.aspx every 500 ms for up to 120
        /// tries (60 seconds) until it answers 200.
        /// </summary>
        public RemoteDesktopSignOnHost()
        {
            string part = Path.Combine(IpSecurityModuleHost.RepositoryRoot, "002_ValnovanRemoteDesktop");
            IpSecurityModuleHost.Serve(work, Port, Port + 1, part, $" /:{part}/example/site", "/Login.aspx");
        }

        public void Dispose()
        {
            // Here the work folder itself holds the pid files, because it was passed to Serve
            // directly.
            IpSecurityModuleHost.Run("bash", $"-c \"kill $(cat {work}/*.pid)\"");
            Directory.Delete(work, true);
        }
    }

    public class RemoteDesktopSignOnTests : IClassFixture<RemoteDesktopSignOnHost>
    {
        private const string RequestToken = "example-request-token";
        private readonly CookieContainer cookies = new CookieContainer();

        private string Post(string path, string contentType, string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{RemoteDesktopSignOnHost.Port}{path}");
            request.Method = "POST";
            request.ContentType = contentType;
            request.CookieContainer = this.cookies;
            request.Proxy = null;
            byte[] data = Encoding.UTF8.GetBytes(body);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            // GetResponse throws WebException on an HTTP error status, so that fails the test
            // rather than returning a body.
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        private void SignIn(string user)
        {
            // The password is the user name plus -password, and the body must be exactly Signed
            // in.
            Assert.Equal("Signed in.", Post("/Login.aspx", "application/x-www-form-urlencoded", $"user={user}&password={user}-password"));
        }

        /// <summary>
        /// Calls a web method with JSON and gives back the Result it answered.
        /// </summary>
        private Dictionary<string, object> Call(string method, object arguments)
        {
            var json = new JavaScriptSerializer();
            var answer = json.Deserialize<Dictionary<string, object>>(Post("/PrineNexCallReceiver.asmx/" + method, "application/json; charset=utf-8", json.Serialize(arguments)));
            // ASP.NET script services wrap a method's return value in a d property; the object
            // inside carries succeeded, result and errorType.
            return (Dictionary<string, object>)answer["d"];
        }

        private static string Ticket(Dictionary<string, object> authorizedFile)
        {
            Assert.True((bool)authorizedFile["succeeded"]);
            return (string)((Dictionary<string, object>)authorizedFile["result"])["ssoCookieData"];
        }

        private Dictionary<string, object> Verify(string ticket, string user, string targetServer)
        {
            // Only the ticket, user and target server vary; the gateway name and client IP are the
            // same in every check.
            return Call("VerifyTicket", new { ticketToCheck = ticket, checkUserSidSddl = user, checkGatewayMachineName = "gateway.example.test", checkTargetServer = targetServer, checkClientIP = "127.0.0.1" });
        }

        private static object Field(Dictionary<string, object> result, string name)
        {
            return ((Dictionary<string, object>)result["result"])[name];
        }

        [Fact]
        public void ASignedInUsersFileCarriesATicketThatVerifiesOnce()
        {
            SignIn("alice");
            var file = Call("GetValnovanAuthorizedRdpFile", new { fileNodeName = "Desktop.rdp", checkServiceRequestToken = RequestToken });
            string ticket = Ticket(file);
            var contents = (Dictionary<string, object>)file["result"];
            Assert.Contains("full address:s:desktop.example.test", (string)contents["rdpFileContents"]);
            Assert.Equal("ValnovanSso", contents["ssoCookieName"]);

            var user = Call("GetTicketUserInfo", new { ticketToCheck = ticket });
            Assert.Equal("alice", user["result"]);
            // The signature covers host, time, outcome, code and result, keyed with the HMAC key.
            string signed = string.Join("\n", Environment.MachineName.ToUpper(), user["hmacDateTime"], "true", "0", "alice") + "\n";
            using (var hmac = new HMACSHA512(Encoding.UTF8.GetBytes("example-hmac-key")))
            {
                // HMAC-SHA512 gives 64 bytes, which Base64 writes as 88 characters.
                Assert.Equal(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed))), user["hmacSignature"]);
            }

            var first = Verify(ticket, "alice", "desktop.example.test");
            Assert.Equal(true, Field(first, "isValid"));
            // A second check of the same ticket fails, with invalidReason 3.
            var second = Verify(ticket, "alice", "desktop.example.test");
            Assert.Equal(false, Field(second, "isValid"));
            Assert.Equal(3, Field(second, "invalidReason"));
        }

        [Fact]
        public void ATicketPresentedForAnotherUserAndServerNamesThoseFields()
        {
            SignIn("alice");
            string ticket = Ticket(Call("GetValnovanAuthorizedRdpFile", new { fileNodeName = "Desktop.rdp", checkServiceRequestToken = RequestToken }));
            var result = Verify(ticket, "bob", "server2.example.test");
            Assert.Equal(false, Field(result, "isValid"));
            Assert.Equal(4, Field(result, "invalidReason"));
            // 1 | 4 is 5, one bit for each of the two mismatched fields.
            Assert.Equal(1 | 4, Field(result, "validationFailureFields"));
        }

        [Fact]
        public void WrongCallsFailInTheirResult()
        {
            // Made before SignIn with the test's empty cookie container, so no one is signed in.
            var anonymous = Call("GetValnovanAuthorizedRdpFile", new { fileNodeName = "Desktop.rdp", checkServiceRequestToken = RequestToken });
            Assert.Equal("UnauthorizedAccessException", anonymous["errorType"]);
            SignIn("bob");
            var wrongToken = Call("GetValnovanAuthorizedRdpFile", new { fileNodeName = "Desktop.rdp", checkServiceRequestToken = "wrong" });
            Assert.Equal("UnauthorizedAccessException", wrongToken["errorType"]);
            var unknownFile = Call("GetValnovanAuthorizedRdpFile", new { fileNodeName = "Missing.rdp", checkServiceRequestToken = RequestToken });
            Assert.Equal("FileNotFoundException", unknownFile["errorType"]);
            foreach (var failed in new[] { anonymous, wrongToken, unknownFile })
            {
                Assert.False((bool)failed["succeeded"]);
            }

            // An unknown ticket fails both ways: user info reports no success, and VerifyTicket
            // gives invalidReason 1.
            Assert.False((bool)Call("GetTicketUserInfo", new { ticketToCheck = "unknown" })["succeeded"]);
            Assert.Equal(1, Field(Verify("unknown", "bob", "desktop.example.test"), "invalidReason"));
        }

        [Fact]
        public void AFilesTextLeadsBackToItsName()
        {
            // The text of Server2.rdp from the site's folder is sent back, and the service finds
            // the file name from the contents alone.
            string text = File.ReadAllText(Path.Combine(IpSecurityModuleHost.RepositoryRoot, "002_ValnovanRemoteDesktop/example/site/App_Data/rdp/Server2.rdp"));
            var found = Call("RdpContentsToSourceFilename", new { rdpFileContents = text, checkServiceRequestToken = RequestToken });
            Assert.Equal("Server2.rdp", found["result"]);
        }
    }
}
