/*
 * Accepts a client certificate only when its thumbprint equals one fixed value, and throws for any
 * other, which WCF treats as failed authentication.
 */
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;

namespace SyriVio.Communication
{
    public class CertificateValidator : X509CertificateValidator
    {
        public override void Validate(X509Certificate2 certificate)
        {
            // The comparison is an exact, case-sensitive string match.
            if (certificate.Thumbprint != "D09B8F30A9FF6CD2FCFCBBC76A07899A98E3B210")
            {
                throw new SecurityTokenValidationException("Certificate is wrong");
            }
        }
    }
}
