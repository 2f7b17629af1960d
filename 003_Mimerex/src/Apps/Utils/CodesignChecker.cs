using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Mimerex.API.Common.Model.Database;

namespace Mimerex.Apps.Utils
{
    /// <summary>
    /// Checks the code signature of an imported script: Codesign is the Base64 RSA (SHA-256,
    /// PKCS#1) signature of the script's code (UTF-8), made with the key of the certificate named
    /// by the appSetting Apps.CodesignCertificate (a .cer file, relative to the application).
    /// Without that certificate no signature is valid.
    /// </summary>
    public class CodesignChecker : IDisposable
    {
        private readonly X509Certificate2 certificate;

        public CodesignChecker()
        {
            string path = ConfigurationManager.AppSettings["Apps.CodesignCertificate"];
            if (!string.IsNullOrEmpty(path))
            {
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
                if (File.Exists(path))
                {
                    certificate = new X509Certificate2(path);
                }
            }
        }

        public bool ValidateSignature(Script script)
        {
            if (certificate == null || script == null || string.IsNullOrEmpty(script.Codesign))
            {
                return false;
            }
            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(script.Codesign);
            }
            catch (FormatException)
            {
                return false;
            }
            using (RSA rsa = certificate.GetRSAPublicKey())
            {
                return rsa != null && rsa.VerifyData(Encoding.UTF8.GetBytes(script.Code ?? ""), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        public void Dispose()
        {
            certificate?.Dispose();
        }
    }
}
