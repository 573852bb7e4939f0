/*
 * Drives the phone program's native XHR plug-in through typed bridge lines and checks both what it
 * answers and what the server's echo received. The first test needs no server: it adds, lists and
 * removes a global header. The shared Send helper builds the options JSON, issues the send through
 * Result, which waits for the answer carrying the service's next callback id, and cuts the answer
 * down to its JSON object. The nested WithServer tests use Send to check bodies, headers, user
 * agent, cookies and failure statuses, and TokenTests reuses it.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fenmeto.Tests
{
    /// <summary>Global headers and native XHR requests, sent to the server stand-in's echo.</summary>
    public class NativeXhrTests
    {
        [Fact]
        public void GlobalHeaderIsAddedListedAndRemoved()
        {
            using PhoneAppProcess app = new PhoneAppProcess();
            // The argument is a JSON array holding one string that is itself JSON, hence the
            // doubled escaping. Send still advances the callback count, so the Result below waits
            // for the next id and skips any line the add printed.
            app.Send("WLNativeXHRPlugin.addGlobalHeader [\"{\\\"headerName\\\":\\\"X-A\\\",\\\"headerValue\\\":\\\"1\\\"}\"]");
            Assert.Contains("\"X-A\":\"1\"", app.Result("WLNativeXHRPlugin.getGlobalHeaders [\"\"]"));
            app.Send("WLNativeXHRPlugin.removeGlobalHeader [\"{\\\"headerName\\\":\\\"X-A\\\"}\"]");
            // Only the name is given to remove, and the whole listing is searched, so any leftover
            // of X-A fails the test.
            Assert.DoesNotContain("X-A", app.Result("WLNativeXHRPlugin.getGlobalHeaders [\"\"]"));
        }

        /// <summary>The JSON the plug-in answers a send with; the callback is kept.</summary>
        internal static JObject Send(PhoneAppProcess app, string url, string method, string headers, string body = "")
        {
            // Headers arrive as JSON text and are parsed so they nest as an object, not a string.
            // Body is passed through as given, which is how the null body in
            // ErrorStatusIsAnsweredWithFailureStatus reaches the plug-in.
            string options = new JObject { ["url"] = url, ["method"] = method, ["body"] = body, ["headers"] = JObject.Parse(headers), ["timeout"] = "5000" }.ToString(Newtonsoft.Json.Formatting.None);
            // The options string is wrapped in a one-element array, the form every bridge argument
            // takes.
            string result = app.Result("WLNativeXHRPlugin.send " + new JArray(options).ToString(Newtonsoft.Json.Formatting.None));
            Assert.StartsWith("OK {", result);
            Assert.EndsWith("} keep", result);
            // For "OK {\"status\":200} keep", 22 characters long, Substring(3, 22 - 3 - 5) takes
            // the 14 characters of the object.
            return JObject.Parse(result.Substring(3, result.Length - 3 - " keep".Length));
        }

        /// <summary>
        /// These tests run one at a time with any other test that starts the server, since it has
        /// one port.
        /// </summary>
        [Collection("server")]
        public class WithServer
        {
            [Fact]
            public void RequestCarriesBodyHeadersUserAgentAndCookies()
            {
                using ServerRun server = new ServerRun();
                using PhoneAppProcess app = new PhoneAppProcess();
                // A global header and a cookie set before the send must both reach the echo.
                app.Send("WLNativeXHRPlugin.addGlobalHeader [\"{\\\"headerName\\\":\\\"X-G\\\",\\\"headerValue\\\":\\\"g\\\"}\"]");
                app.Result("WLApp.setCookie [\"{\\\"name\\\":\\\"mine\\\",\\\"value\\\":\\\"7\\\"}\"]");

                // A relative URL goes to the app's own server, whose echo returns the method, body
                // and headers it got as JSON text inside responseText.
                JObject first = Send(app, "/echo", "POST", "{\"X-Test\":\"t\"}", "a=1");
                Assert.Equal(200, (int)first["status"]);
                JObject echo = JObject.Parse((string)first["responseText"]);
                Assert.Equal("POST", (string)echo["method"]);
                Assert.Equal("a=1", (string)echo["body"]);
                Assert.Equal("t", (string)echo["headers"]["X-Test"]);
                Assert.Equal("g", (string)echo["headers"]["X-G"]);
                // The user agent is the browser's one read at launch, with a suffix appended.
                Assert.Equal(app.UserAgent + "/Fenmeto/6.3.0", (string)echo["headers"]["User-Agent"]);
                Assert.Contains("mine=7", (string)echo["headers"]["Cookie"]);

                // The session cookie the server set is kept, sent again and listed.
                JObject second = Send(app, "/echo", "GET", "{\"Accept-Encoding\":\"gzip\"}");
                // Content-Encoding is read from the plug-in's answer headers, while the Cookie
                // check below reads what the echo received.
                Assert.Equal("gzip", (string)second["headers"]["Content-Encoding"]);
                Assert.Contains("JSESSIONID=", (string)JObject.Parse((string)second["responseText"])["headers"]["Cookie"]);
                Assert.Contains("\"name\":\"JSESSIONID\"", app.Result("WLApp.getCookies [\"\"]"));

                // Another host gets none of the app server's cookies.
                JObject other = Send(app, "http://127.0.0.1:10080/fenmeto/echo", "GET", "{}");
                // The Cookie key must be absent from the echoed headers, not merely empty.
                Assert.Null(JObject.Parse((string)other["responseText"])["headers"]["Cookie"]);
            }

            [Fact]
            public void ErrorStatusIsAnsweredWithFailureStatus()
            {
                using ServerRun server = new ServerRun();
                using PhoneAppProcess app = new PhoneAppProcess();
                // The status query makes the echo answer 500 while still echoing the request.
                JObject failed = Send(app, "/echo?status=500", "GET", "{}");
                Assert.Equal(500, (int)failed["status"]);
                // On a failure status the plug-in also copies the response text into
                // wlFailureStatus.
                Assert.Equal((string)failed["responseText"], (string)failed["wlFailureStatus"]);
                Assert.Equal("GET", (string)JObject.Parse((string)failed["responseText"])["method"]);

                // No response, a request that cannot be set up, and a POST without a body are answered too.
                Assert.Equal(0, (int)Send(app, "http://localhost:1/x", "GET", "{}")["status"]);
                // Only url and method are given, so this bypasses Send, which would add headers,
                // body and timeout; the answer is matched by prefix alone.
                Assert.StartsWith("OK {\"status\":0,", app.Result("WLNativeXHRPlugin.send [\"{\\\"url\\\":\\\"/echo\\\",\\\"method\\\":\\\"GET\\\"}\"]"));
                // A null body on POST reaches the echo as an empty string.
                Assert.Equal("", (string)JObject.Parse((string)Send(app, "/echo", "POST", "{}", null)["responseText"])["body"]);
            }
        }
    }
}
