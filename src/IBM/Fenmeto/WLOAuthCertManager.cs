using System;
using System.IO.IsolatedStorage;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IBM.Fenmeto
{
    /// <summary>
    /// Keeps the key pair that signs this client's registration and requests, and the certificate
    /// the server issued for it. Both are kept in the application settings under names built from
    /// the provisioning entity, so that they outlive a restart as the client id does.
    /// </summary>
    public class WLOAuthCertManager
    {
        private static readonly string KEY_PAIR_SUFFIX = ".keyPair";
        private static readonly string CERTIFICATE_SUFFIX = ".certificate";

        private static WLOAuthCertManager instance = null;

        private WLOAuthCertManager()
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static WLOAuthCertManager getInstance()
        {
            if (instance == null)
            {
                instance = new WLOAuthCertManager();
            }
            return instance;
        }

        /// <summary>
        /// Makes a new RSA key pair, replacing the one before.
        /// </summary>
        public void generateKeyPair()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                IsolatedStorageSettings.ApplicationSettings[WLAuthorizationManager.PROVISIONING_ENTITY_FOR_KEYS + KEY_PAIR_SUFFIX] = Convert.ToBase64String(rsa.ExportRSAPrivateKey());
            }
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        /// <summary>
        /// Signs the object with the key pair as a compact JWS (RS256). The protected header carries
        /// the public key as a JWK, so that the server can check the signature. Throws when there is
        /// no key pair.
        /// </summary>
        public String signCsr(JObject payload)
        {
            using (RSA rsa = RSA.Create())
            {
                String keyPair = (String)IsolatedStorageSettings.ApplicationSettings[WLAuthorizationManager.PROVISIONING_ENTITY_FOR_KEYS + KEY_PAIR_SUFFIX];
                rsa.ImportRSAPrivateKey(Convert.FromBase64String(keyPair), out _);
                RSAParameters publicKey = rsa.ExportParameters(false);

                // JWK members are Base64url without padding.
                JObject jwk = new JObject();
                jwk.Add("kty", "RSA");
                jwk.Add("n", WLOAuthBase64.encodeUrlSafe(publicKey.Modulus).TrimEnd('='));
                jwk.Add("e", WLOAuthBase64.encodeUrlSafe(publicKey.Exponent).TrimEnd('='));
                JObject header = new JObject();
                header.Add("alg", "RS256");
                header.Add("jwk", jwk);

                String signingInput = encodePart(header) + "." + encodePart(payload);
                byte[] signature = rsa.SignData(Encoding.UTF8.GetBytes(signingInput), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return signingInput + "." + WLOAuthBase64.encodeUrlSafe(signature);
            }
        }

        private String encodePart(JObject part)
        {
            return WLOAuthBase64.encodeUrlSafe(Encoding.UTF8.GetBytes(part.ToString(Formatting.None)));
        }

        /// <summary>
        /// Keeps the Base64 DER certificate the server issued for the key pair.
        /// </summary>
        public void saveCertificate(String certificate)
        {
            IsolatedStorageSettings.ApplicationSettings[WLAuthorizationManager.PROVISIONING_ENTITY_FOR_KEYS + CERTIFICATE_SUFFIX] = certificate;
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        /// <summary>
        /// The first value of the saved certificate's subject, for example "abc" for "CN=abc".
        /// Throws when no certificate is saved.
        /// </summary>
        public String getClientIdFromCertificate()
        {
            String certificate = (String)IsolatedStorageSettings.ApplicationSettings[WLAuthorizationManager.PROVISIONING_ENTITY_FOR_KEYS + CERTIFICATE_SUFFIX];
            return WLAuthorizationManager.getInstance().extractClientIdFromCertificate(certificate);
        }

        /// <summary>
        /// Drops the key pair and the certificate kept for the entity.
        /// </summary>
        public void clearDeviceCertCredentials(String entity)
        {
            IsolatedStorageSettings.ApplicationSettings.Remove(entity + KEY_PAIR_SUFFIX);
            IsolatedStorageSettings.ApplicationSettings.Remove(entity + CERTIFICATE_SUFFIX);
            IsolatedStorageSettings.ApplicationSettings.Save();
        }
    }
}
