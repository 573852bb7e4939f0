// Part of the Fenmeto server stand-in: the security realms of app-URL requests. A request carries
// its answers in the Authorization header as {"<realm>": answer}; a realm once answered stays
// passed for the session. Pending realms are sent together as one composite challenge.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace FenmetoServer
{
    public sealed partial class Server
    {
        private const string AntiXsrfRealm = "wl_antiXSRFRealm";
        private const string RemoteDisableRealm = "wl_remoteDisableRealm";
        private const string AuthenticityRealm = "wl_authenticityRealm";
        private const string DeviceRealm = "wl_deviceNoProvisioningRealm";

        /// <summary>The store's id of the sample app, as the WinRT stand-in's CurrentApp.AppId gives it.</summary>
        private const string StoreAppId = "6a3c2f0e-8d1b-4c57-9e2a-3b7f4d5c6e81";

        /// <summary>Null when the request may go on; otherwise the denial or the challenge.</summary>
        private Reply Realms(HttpRequest request, Session session, string appId)
        {
            JsonObject answers = null;
            try
            {
                answers = JsonNode.Parse(request.Headers.Authorization.ToString()) as JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
            }
            foreach (var answer in answers ?? new JsonObject())
            {
                if (!Check(request, session, appId, answer.Key, answer.Value))
                {
                    return Failure(answer.Key, new JsonObject { ["reason"] = "Wrong answer to " + answer.Key });
                }
                session.Passed.Add(answer.Key);
            }

            if (options.Deny != null)
            {
                return Failure(RemoteDisableRealm, new JsonObject { ["message"] = options.Deny, ["downloadLink"] = options.DownloadLink });
            }

            JsonObject challenges = new JsonObject();
            if (session.InstanceId == null || request.Headers["WL-Instance-Id"].ToString() != session.InstanceId)
            {
                session.InstanceId = NewId();
                challenges[AntiXsrfRealm] = new JsonObject { ["WL-Instance-Id"] = session.InstanceId };
            }
            if (options.Notice != null && !session.Passed.Contains(RemoteDisableRealm))
            {
                challenges[RemoteDisableRealm] = new JsonObject { ["message"] = options.Notice, ["messageId"] = NoticeId(), ["messageType"] = "NOTIFY" };
            }
            if (options.Authenticity && !session.Passed.Contains(AuthenticityRealm))
            {
                session.ChallengeData = NewId();
                challenges[AuthenticityRealm] = new JsonObject { ["WL-Instance-Id"] = session.InstanceId, ["WL-Challenge-Data"] = session.ChallengeData + "+" + NewId() };
            }
            if (options.DeviceProvisioning && !session.Passed.Contains(DeviceRealm))
            {
                session.DeviceToken = NewId();
                challenges[DeviceRealm] = new JsonObject { ["token"] = session.DeviceToken };
            }
            if (challenges.Count == 0)
            {
                return null;
            }
            Reply challenge = Json(403, new JsonObject { ["challenges"] = challenges }, "challenges " + string.Join(",", challenges.Select(c => c.Key)));
            challenge.Headers["WWW-Authenticate"] = "WL-Composite-Challenge";
            return challenge;
        }

        private bool Check(HttpRequest request, Session session, string appId, string realm, JsonNode answer)
        {
            switch (realm)
            {
                case RemoteDisableRealm:
                    return options.Notice != null && answer?.ToString() == NoticeId();
                case AuthenticityRealm:
                    byte[] key = Encoding.UTF8.GetBytes((options.AppId ?? appId) + ":" + StoreAppId);
                    string expected = Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(session.ChallengeData ?? "")));
                    return session.ChallengeData != null && answer?.ToString() == expected;
                case DeviceRealm:
                    string deviceId = (string)(JsonNode.Parse(request.Headers["device"].ToString()) as JsonObject)?["id"];
                    return session.DeviceToken != null && (string)answer?["token"] == session.DeviceToken && (string)answer?["device"]?["id"] == deviceId;
                default:
                    return false;
            }
        }

        /// <summary>The notice's id, made from its text.</summary>
        private string NoticeId()
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(options.Notice))).Substring(0, 16).ToLowerInvariant();
        }

        private static Reply Failure(string realm, JsonObject failure)
        {
            return Json(403, new JsonObject { ["WL-Authentication-Failure"] = new JsonObject { [realm] = failure } }, "failed " + realm);
        }
    }
}
