/*
 * Exercises push notifications through typed commands: connect opens the channel, and push lines
 * register aliases, subscribe and unsubscribe aliases and tags, query state and inject toast or
 * raw notifications. The first four tests wait for the ready line after connect before any push
 * call; the last checks what happens before it. Replies are matched by the first printed line
 * starting with the command's name. The server's printed lines confirm what reached it, such as
 * the channel's token.
 */
using Xunit;

namespace Fenmeto.Tests
{
    /// <summary>Push notifications: the channel, subscriptions kept by the server stand-in, and delivery.</summary>
    [Collection("server")]
    public class PushTests
    {
        /// <summary>
        /// Printed once the channel is open and subscriptions may be made; waiting for it keeps
        /// later push calls from running too early.
        /// </summary>
        private const string Ready = "^\\[push\\] ready to subscribe$";
        /// <summary>
        /// Matched as a substring, so any channel id may follow the last slash.
        /// </summary>
        private const string TokenSent = "notifications 200 token http://push.localhost/WLPushChannel/";

        [Fact]
        public void ConnectOpensTheChannelAndSendsItsUri()
        {
            using ServerRun server = new ServerRun();
            using PhoneAppProcess app = new PhoneAppProcess();
            app.Send("connect");
            app.Expect(Ready);
            // Once the channel is open, its URI reaches the server as a token.
            server.Expect(TokenSent);
        }

        [Fact]
        public void AliasStaysSubscribedAcrossConnectsUntilUnsubscribed()
        {
            using ServerRun server = new ServerRun();
            using PhoneAppProcess app = new PhoneAppProcess();
            app.Send("connect");
            app.Expect(Ready);
            // Links alias a1 to an adapter and event source; its reply isn't checked, so Send is
            // enough.
            app.Send("push.register a1 NewsAdapter headlines");
            Assert.Equal("push.subscribe onSuccess {\"isSuccessful\":true}", app.Call("push.subscribe a1", "^push.subscribe"));
            Assert.Equal("push.state a1 isSubscribed True isTagSubscribed False", app.Call("push.state a1", "^push.state"));

            // Drops the server lines so far, so the token check below sees only what follows the
            // second connect.
            server.Drain();
            // The second connect's answer lists the registered event source, so the subscription
            // is known again after reconnecting.
            Assert.Contains("\"eventSources\":[{\"alias\":\"a1\",\"adapter\":\"NewsAdapter\",\"eventSource\":\"headlines\"}]", app.Call("connect", "^connect onSuccess"));
            Assert.Equal("push.state a1 isSubscribed True isTagSubscribed False", app.Call("push.state a1", "^push.state"));
            // The channel's URI is unchanged: no token is sent before the next request.
            app.Send("logActivity marker");
            // The logged activity is a marker: every server line up to it is taken, and none may
            // be a token post.
            Assert.DoesNotContain(server.Until("activity: marker$"), line => line.Contains(TokenSent));

            app.Call("push.unsubscribe a1", "^push.unsubscribe onSuccess");
            Assert.Equal("push.state a1 isSubscribed False isTagSubscribed False", app.Call("push.state a1", "^push.state"));
            // Unsubscribing an alias that is no longer subscribed fails.
            Assert.StartsWith("push.unsubscribe onFailure", app.Call("push.unsubscribe a1", "^push.unsubscribe"));
        }

        [Fact]
        public void TagIsSubscribedAndUnsubscribed()
        {
            using ServerRun server = new ServerRun();
            using PhoneAppProcess app = new PhoneAppProcess();
            app.Send("connect");
            app.Expect(Ready);
            app.Call("push.subscribeTag sports", "^push.subscribeTag onSuccess");
            // A tag subscription sets only the tag flag, not the alias one.
            Assert.Equal("push.state sports isSubscribed False isTagSubscribed True", app.Call("push.state sports", "^push.state"));
            app.Call("push.unsubscribeTag sports", "^push.unsubscribeTag onSuccess");
            Assert.Equal("push.state sports isSubscribed False isTagSubscribed False", app.Call("push.state sports", "^push.state"));
            // As with aliases, a second unsubscribe of the same tag fails.
            Assert.StartsWith("push.unsubscribeTag onFailure", app.Call("push.unsubscribeTag sports", "^push.unsubscribeTag"));
        }

        [Fact]
        public void NotificationsReachTheListenerOfTheirAlias()
        {
            using ServerRun server = new ServerRun();
            using PhoneAppProcess app = new PhoneAppProcess();
            app.Send("connect");
            app.Expect(Ready);
            app.Send("push.register a1 NewsAdapter headlines");
            // The wp: prefix is dropped from toast keys, and an alias with a registered listener
            // gets the payload, alias key included.
            Assert.Equal("[push] a1 received {\"Text1\":\"Goal\",\"alias\":\"a1\"}", app.Call("push.toast {\"wp:Text1\":\"Goal\",\"alias\":\"a1\"}", "^\\[push\\]"));
            // With no alias key the payload goes to the general notification line.
            Assert.Equal("[push] notification {\"Text1\":\"Hello\"}", app.Call("push.toast {\"wp:Text1\":\"Hello\"}", "^\\[push\\]"));
            // Raw notifications keep their keys as given and are routed by alias the same way.
            Assert.Equal("[push] a1 received {\"alias\":\"a1\",\"text\":\"news\"}", app.Call("push.raw {\"alias\":\"a1\",\"text\":\"news\"}", "^\\[push\\]"));
            Assert.Equal("[push] notification {\"text\":\"hi\"}", app.Call("push.raw {\"text\":\"hi\"}", "^\\[push\\]"));

            // An alias never registered, an empty toast, and quotes or the prefix in a value.
            Assert.Equal("[push] notification {\"alias\":\"zz\"}", app.Call("push.raw {\"alias\":\"zz\"}", "^\\[push\\]"));
            Assert.Equal("[push] notification {\"alias\":\"zz\"}", app.Call("push.toast {\"alias\":\"zz\"}", "^\\[push\\]"));
            Assert.Equal("[push] notification {}", app.Call("push.toast {}", "^\\[push\\]"));
            // Only the key prefix is removed; wp: inside a value and escaped quotes stay as they
            // are.
            Assert.Equal("[push] notification {\"Text1\":\"say \\\"hi\\\" at wp:home\"}", app.Call("push.toast {\"wp:Text1\":\"say \\\"hi\\\" at wp:home\"}", "^\\[push\\]"));
        }

        [Fact]
        public void EmptyAliasIsAnErrorAndEarlySubscribeSendsNothing()
        {
            using ServerRun server = new ServerRun();
            using PhoneAppProcess app = new PhoneAppProcess();
            // With no argument the alias is empty, and the error quotes it.
            Assert.Equal("error: Cannot subscribe or unsubscribe an empty alias ''.", app.Call("push.subscribe", "^error"));
            app.Send("push.subscribeTag early");
            // Printed waits for a marker line, so everything the early tag subscription printed is
            // seen, and none of it is a push reply.
            Assert.DoesNotContain(app.Printed(), line => line.StartsWith("push."));
            // Nor did any request reach the server.
            Assert.Empty(server.Drain());
        }
    }
}
