using System.Collections.Generic;
using Xunit;

namespace Fenmeto.Tests
{
    /// <summary>Actions between the web layer and native code, with their cache and tags.</summary>
    public class ActionTests
    {
        [Fact]
        public void ActionsReachReceiversOnBothSides()
        {
            using PhoneAppProcess app = new PhoneAppProcess();
            // Sent before any web receiver exists, it waits for the first one.
            app.Send("sendActionToJS early");
            Assert.Equal("WLActionSenderPlugin1 OK {\"action\":\"early\",\"data\":null} keep", app.Call("WLActionSenderPlugin.addActionReceiver [\"r1\",null]", "^WLActionSenderPlugin1 "));
            Assert.Equal("WLActionSenderPlugin1 OK {\"action\":\"ping\",\"data\":{\"n\":1}} keep", app.Call("sendActionToJS ping {\"n\":1}", "^WLActionSenderPlugin1 "));
            Assert.Equal("[native receiver] hello {\"a\":2}", app.Call("WLActionSenderPlugin.sendActionToNative [\"hello\",\"{\\\"a\\\":2}\",null]", "^\\[native"));

            app.Send("WLActionSenderPlugin.removeActionReceiver [\"r1\"]");
            app.Send("sendActionToJS gone");
            Assert.DoesNotContain(app.Printed(), line => line.Contains("gone"));
        }

        [Fact]
        public void ReceiverWithTagGetsOnlyActionsWithThatTag()
        {
            using PhoneAppProcess app = new PhoneAppProcess();
            app.Send("WLActionSenderPlugin.addActionReceiver [\"tagged\",\"t1\"]");
            app.Send("sendActionToJS untagged");
            Assert.DoesNotContain(app.Printed(), line => line.Contains("untagged"));
            // The action was kept for an untagged receiver.
            Assert.Equal("WLActionSenderPlugin3 OK {\"action\":\"untagged\",\"data\":null} keep", app.Call("WLActionSenderPlugin.addActionReceiver [\"plain\",null]", "^WLActionSenderPlugin3 "));

            // The native receiver is untagged: a tagged action from the web waits for a receiver with its tag.
            app.Send("WLActionSenderPlugin.sendActionToNative [\"hello\",null,\"t1\"]");
            Assert.DoesNotContain(app.Printed(), line => line.Contains("native receiver"));
        }
    }
}
