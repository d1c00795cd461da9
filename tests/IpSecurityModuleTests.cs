using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Xunit;

namespace Valnovan.Tests
{
    /// <summary>
    /// The example site of 001 served through nginx and fastcgi-mono-server4 by its start.sh, once
    /// per deny setting, each copy at its own application path.
    /// </summary>
    public sealed class IpSecurityModuleHost : IDisposable
    {
        public const int Port = 18080, RemotePort = 18081;
        public static readonly string RepositoryRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        private readonly string work = Path.Combine(Path.GetTempPath(), "ipsec-" + Guid.NewGuid().ToString("N"));

        public IpSecurityModuleHost()
        {
            string part = Path.Combine(RepositoryRoot, "001_ValnovanIisIpSecurityModule");
            string applications = "";
            // Each copy: its name, then text of the Web.config and what replaces it.
            foreach (var variant in new[]
            {
                new[] { "forbidden" },
                new[] { "notfound", "denyError=\"Forbidden\"", "denyError=\"NotFound\"" },
                // Forms authentication would turn a 401 into the login redirect.
                new[] { "unauthorized", "denyError=\"Forbidden\"", "denyError=\"Unauthorized\"", "mode=\"Forms\"", "mode=\"None\"" },
                new[] { "abort", "denyMode=\"ReturnError\"", "denyMode=\"AbortRequest\"" },
                new[] { "redirect", "denyMode=\"ReturnError\"", "denyMode=\"RedirectToFormsLogin\"" },
                new[] { "listed", "<add IP=\"192.0.2.99\" />", "<add IP=\"192.0.2.10\" />" },
            })
            {
                string site = Path.Combine(work, variant[0]);
                CopyFolder(Path.Combine(part, "example/site"), site);
                string webConfig = Path.Combine(site, "Web.config");
                string text = File.ReadAllText(webConfig);
                for (int i = 1; i < variant.Length; i += 2)
                {
                    text = text.Replace(variant[i], variant[i + 1]);
                }
                File.WriteAllText(webConfig, text);
                applications += $" /{variant[0]}:{site}";
            }
            Serve($"{work}/host", Port, RemotePort, part, applications, "/forbidden/index.html");
        }

        /// <summary>
        /// Serves the applications with the part's build output (of this build's configuration)
        /// through serve-aspnet.sh, and waits until readyPath answers.
        /// </summary>
        public static void Serve(string workFolder, int port, int remotePort, string part, string applications, string readyPath)
        {
            string configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
            Run("bash", $"{RepositoryRoot}/serve-aspnet.sh {workFolder} {port} {remotePort} {part}/bin/{configuration}/net48{applications}");
            for (int i = 0; i < 120 && Get(port, readyPath) != 200; i++)
            {
                System.Threading.Thread.Sleep(500);
            }
        }

        private static void CopyFolder(string source, string target)
        {
            foreach (string folder in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(folder.Replace(source, target));
            }
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                File.Copy(file, file.Replace(source, target));
            }
        }

        public static void Run(string program, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        /// <summary>
        /// The status of a GET, with redirects not followed; Location is appended to a redirect.
        /// </summary>
        public static int Get(int port, string path, Action<HttpWebResponse> inspect = null)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{port}{path}");
            request.AllowAutoRedirect = false;
            request.Proxy = null;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    inspect?.Invoke(response);
                    return (int)response.StatusCode;
                }
            }
            catch (WebException failure) when (failure.Response != null)
            {
                inspect?.Invoke((HttpWebResponse)failure.Response);
                return (int)((HttpWebResponse)failure.Response).StatusCode;
            }
            catch (WebException)
            {
                return 0;
            }
        }

        public void Dispose()
        {
            Run("bash", $"-c \"kill $(cat {work}/host/*.pid)\"");
            Directory.Delete(work, true);
        }
    }

    public class IpSecurityModuleTests : IClassFixture<IpSecurityModuleHost>
    {
        [Theory]
        // No rule, and an All rule, serve everyone.
        [InlineData(IpSecurityModuleHost.RemotePort, "/forbidden/index.html", 200)]
        [InlineData(IpSecurityModuleHost.RemotePort, "/forbidden/public/index.html", 200)]
        // A None rule refuses with the configured error.
        [InlineData(IpSecurityModuleHost.Port, "/forbidden/closed/index.html", 403)]
        [InlineData(IpSecurityModuleHost.Port, "/notfound/closed/index.html", 404)]
        [InlineData(IpSecurityModuleHost.Port, "/unauthorized/closed/index.html", 401)]
        // LocalOnly serves this machine, refuses a remote client, and serves a listed one.
        [InlineData(IpSecurityModuleHost.Port, "/forbidden/admin/index.html", 200)]
        [InlineData(IpSecurityModuleHost.RemotePort, "/forbidden/admin/index.html", 403)]
        [InlineData(IpSecurityModuleHost.RemotePort, "/listed/admin/index.html", 200)]
        // Abort ends the request in ASP.NET's error handling.
        [InlineData(IpSecurityModuleHost.Port, "/abort/closed/index.html", 500)]
        // Not recursive: with applyToContents the folder and what is directly inside it, without
        // it the folder alone.
        [InlineData(IpSecurityModuleHost.Port, "/forbidden/shallow/index.html", 403)]
        [InlineData(IpSecurityModuleHost.Port, "/forbidden/shallow/inner/index.html", 200)]
        [InlineData(IpSecurityModuleHost.Port, "/forbidden/exact/", 403)]
        [InlineData(IpSecurityModuleHost.Port, "/forbidden/exact/index.html", 200)]
        public void TheModuleAllowsOrDeniesByRule(int port, string path, int status)
        {
            Assert.Equal(status, IpSecurityModuleHost.Get(port, path));
        }

        [Fact]
        public void RedirectToFormsLoginSendsTheClientToTheLoginPage()
        {
            string location = null;
            Assert.Equal(302, IpSecurityModuleHost.Get(IpSecurityModuleHost.Port, "/redirect/closed/index.html", response => location = response.Headers["Location"]));
            Assert.Contains("login.html", location);
        }
    }
}
