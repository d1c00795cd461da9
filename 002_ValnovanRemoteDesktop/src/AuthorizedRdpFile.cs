/*
 * Bundles RDP file text with an SSO cookie name and value, set via the constructor or assigned
 * directly.
 */
namespace Valnovan.RemoteDesktop
{
	public class AuthorizedRdpFile
	{
		public string rdpFileContents;
		public string ssoCookieName;
		public string ssoCookieData;

		public AuthorizedRdpFile( string newRdpFileContents, string newSsoCookieName, string newSsoCookieData )
		{
			rdpFileContents = newRdpFileContents;
			ssoCookieName	= newSsoCookieName;
			ssoCookieData	= newSsoCookieData;
		}

		/// <summary>
		/// Leaves all three fields null.
		/// </summary>
		public AuthorizedRdpFile()
		{
		}
	}
}
