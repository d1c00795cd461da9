// Stand-in for the CLR Security library's certificate extensions (namespace
// Security.Cryptography.X509Certificates), which no package registry serves. It holds only the
// members GrantRightsToPrivateKey calls and answers from the certificate it is given.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Security.Cryptography.X509Certificates
{
    public static class X509CertificateExtensionMethods
    {
        /// <summary>
        /// True when the certificate's private key is held by a CNG key.
        /// </summary>
        public static bool HasCngKey(this X509Certificate2 certificate)
        {
            return certificate.GetCngPrivateKey() != null;
        }

        /// <summary>
        /// The CNG key that holds the certificate's private key, or null when it has none.
        /// </summary>
        public static CngKey GetCngPrivateKey(this X509Certificate2 certificate)
        {
            return certificate.HasPrivateKey ? (certificate.GetRSAPrivateKey() as RSACng)?.Key : null;
        }
    }
}
