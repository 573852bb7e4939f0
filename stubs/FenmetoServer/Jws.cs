// Part of the Fenmeto server stand-in: checks the compact JWS (RS256) that clients sign, whose
// protected header carries the signer's public key as a JWK.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace FenmetoServer
{
    public static class Jws
    {
        /// <summary>The payload of a JWS whose signature checks with the key in its header; null otherwise.</summary>
        public static JsonObject Verify(string jws, out RSAParameters key)
        {
            key = default;
            try
            {
                string[] parts = jws.Split('.');
                JsonObject header = (JsonObject)JsonNode.Parse(Decode(parts[0]));
                JsonObject jwk = (JsonObject)header["jwk"];
                if (parts.Length != 3 || (string)header["alg"] != "RS256" || (string)jwk["kty"] != "RSA")
                {
                    return null;
                }
                key = new RSAParameters { Modulus = Decode((string)jwk["n"]), Exponent = Decode((string)jwk["e"]) };
                using RSA rsa = RSA.Create(key);
                byte[] signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                if (!rsa.VerifyData(signed, Decode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    return null;
                }
                return (JsonObject)JsonNode.Parse(Decode(parts[1]));
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is IndexOutOfRangeException || e is NullReferenceException || e is System.Text.Json.JsonException || e is CryptographicException)
            {
                return null;
            }
        }

        /// <summary>Base64url, with or without padding.</summary>
        public static byte[] Decode(string text)
        {
            string base64 = text.TrimEnd('=').Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }

        public static bool SameKey(RSAParameters a, RSAParameters b)
        {
            return a.Modulus.AsSpan().SequenceEqual(b.Modulus) && a.Exponent.AsSpan().SequenceEqual(b.Exponent);
        }
    }
}
