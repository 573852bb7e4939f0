// Part of the Fenmeto server stand-in: the OAuth endpoints. A registered client gets a one-time
// authorization code by redirect, and trades it for an access token and an id token whose body
// holds the user's, device's and application's identities.
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace FenmetoServer
{
    public sealed partial class Server
    {
        private readonly ConcurrentDictionary<string, Grant> grants = new ConcurrentDictionary<string, Grant>();

        /// <summary>GET authorization/v1/authorization: 307 to the redirect URI with a new code.</summary>
        private Reply Authorize(Session session, Func<string, string> param)
        {
            string clientId = param("client_id");
            string redirectUri = param("redirect_uri");
            if (param("response_type") != "code" || clientId == null || !clients.ContainsKey(clientId) || string.IsNullOrEmpty(redirectUri))
            {
                return OAuthError("invalid_request", "A code is given only to a registered client_id, with response_type=code and a redirect_uri");
            }
            string code = NewId();
            grants[code] = new Grant { ClientId = clientId, RedirectUri = redirectUri, User = session.User };
            Reply reply = Json(307, new JsonObject(), "code for " + clientId);
            reply.Headers["Location"] = redirectUri + (redirectUri.Contains('?') ? "&" : "?") + "code=" + code;
            return reply;
        }

        /// <summary>POST authorization/v1/token: the code, once, for the client it was given to and signed by its key.</summary>
        private Reply Token(HttpRequest request, Func<string, string> param)
        {
            string code = param("code");
            string clientId = param("client_id");
            if (code == null || !grants.TryGetValue(code, out Grant grant) || grant.Used || grant.ClientId != clientId
                || param("grant_type") != "authorization_code" || param("redirect_uri") != grant.RedirectUri)
            {
                return OAuthError("invalid_grant", "The code was not issued to this client for this redirect_uri, or was used before");
            }
            RSAParameters key = default;
            JsonObject signed = Jws.Verify(request.Headers["X-WL-Authenticate"].ToString(), out key);
            if (signed == null || (string)signed["code"] != code || !SignedBy(clientId, key))
            {
                return OAuthError("invalid_client", "X-WL-Authenticate is not the code signed by the client's key");
            }
            grant.Used = true;

            JsonObject registration = clients[clientId].Registration;
            JsonObject body = new JsonObject
            {
                ["sub"] = clientId,
                ["imf.user"] = new JsonObject { ["id"] = grant.User ?? "anonymous", ["displayName"] = grant.User ?? "anonymous" },
                ["imf.device"] = new JsonObject { ["id"] = (string)registration["deviceId"], ["platform"] = (string)registration["environment"], ["model"] = (string)registration["deviceModel"] },
                ["imf.application"] = new JsonObject { ["id"] = (string)registration["applicationId"], ["version"] = (string)registration["applicationVersion"] },
            };
            string header = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\"}"));
            string payload = Base64Url(Encoding.UTF8.GetBytes(body.ToJsonString()));
            string signature = Base64Url(authority.SignData(Encoding.ASCII.GetBytes(header + "." + payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            return Json(200, new JsonObject { ["access_token"] = NewId(), ["id_token"] = header + "." + payload + "." + signature }, "tokens for " + clientId);
        }

        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static Reply OAuthError(string error, string description)
        {
            return Json(400, new JsonObject { ["error"] = error, ["error_description"] = description }, error);
        }

        private sealed class Grant
        {
            public string ClientId;
            public string RedirectUri;
            public string User;
            public bool Used;
        }
    }
}
