// Part of the Fenmeto server stand-in: push notification state. Each device (its registered client
// id) has the channel URI it sent, the user it was sent for, and its subscriptions to event
// sources, by alias, and to tags; init hands that state back as notificationSubscriptionState.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace FenmetoServer
{
    public sealed partial class Server
    {
        private readonly ConcurrentDictionary<string, PushState> pushStates = new ConcurrentDictionary<string, PushState>();

        private PushState PushOf(HttpRequest request, Session session)
        {
            string clientId = request.Headers["X-WL-ClientId"].ToString();
            return pushStates.GetOrAdd(clientId.Length > 0 ? clientId : session.Id, _ => new PushState());
        }

        private JsonObject SubscriptionState(PushState push, Session session)
        {
            lock (push)
            {
                return new JsonObject
                {
                    ["token"] = push.Token,
                    ["userId"] = push.UserId,
                    ["login_userId"] = session.User,
                    ["eventSources"] = new JsonArray(push.EventSources.Select(e => (JsonNode)new JsonObject { ["alias"] = e.Alias, ["adapter"] = e.Adapter, ["eventSource"] = e.EventSource }).ToArray()),
                    ["tags"] = new JsonArray(push.Tags.Select(t => (JsonNode)t).ToArray()),
                };
            }
        }

        /// <summary>The notifications requests: updateToken, subscribe and unsubscribe, by alias or by tag.</summary>
        private Reply Notifications(PushState push, Session session, Func<string, string> param)
        {
            lock (push)
            {
                if (param("updateToken") != null)
                {
                    push.Token = param("updateToken");
                    push.UserId = param("appUserId") ?? session.User;
                    return Json(200, new JsonObject { ["isSuccessful"] = true }, "token " + push.Token + " for " + (push.UserId ?? "no user"));
                }
                bool subscribe = param("subscribe") != null;
                if (!subscribe && param("unsubscribe") == null)
                {
                    return Json(200, Failed("A notifications request updates the token, subscribes or unsubscribes"));
                }
                // Subscribing always succeeds; unsubscribing what is not subscribed does not.
                bool done = true;
                string tag = param("tag");
                if (tag != null)
                {
                    if (subscribe) push.Tags.Add(tag); else done = push.Tags.Remove(tag);
                    return Json(200, new JsonObject { ["isSuccessful"] = done }, (subscribe ? "subscribe" : "unsubscribe") + " tag " + tag + (done ? "" : " not subscribed"));
                }
                Subscription source = new Subscription(param("alias"), param("adapter"), param("eventSource"));
                if (subscribe) push.EventSources.Add(source); else done = push.EventSources.Remove(source);
                return Json(200, new JsonObject { ["isSuccessful"] = done }, (subscribe ? "subscribe " : "unsubscribe ") + source.Alias + " to " + source.Adapter + "." + source.EventSource + (done ? "" : " not subscribed"));
            }
        }

        private sealed class PushState
        {
            public string Token;
            public string UserId;
            public readonly HashSet<Subscription> EventSources = new HashSet<Subscription>();
            public readonly HashSet<string> Tags = new HashSet<string>();
        }

        private sealed record Subscription(string Alias, string Adapter, string EventSource);
    }
}
