using Xunit;

namespace Fenmeto.Tests
{
    public class GlobalHeaderTests
    {
        [Fact]
        public void GlobalHeaderIsAddedListedAndRemoved()
        {
            using PhoneAppProcess app = new PhoneAppProcess();
            app.Send("WLNativeXHRPlugin.addGlobalHeader [\"{\\\"headerName\\\":\\\"X-A\\\",\\\"headerValue\\\":\\\"1\\\"}\"]");
            Assert.Contains("\"X-A\":\"1\"", app.Call("WLNativeXHRPlugin.getGlobalHeaders [\"\"]", "^WLNativeXHRPlugin2 "));
            app.Send("WLNativeXHRPlugin.removeGlobalHeader [\"{\\\"headerName\\\":\\\"X-A\\\"}\"]");
            Assert.DoesNotContain("X-A", app.Call("WLNativeXHRPlugin.getGlobalHeaders [\"\"]", "^WLNativeXHRPlugin4 "));
        }
    }
}
