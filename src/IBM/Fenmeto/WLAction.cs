/*
 * Immutable message carrying an action name, optional JSON data and a tag. WLActionSender delivers
 * it only to receivers whose tag equals it, or when both tags are null.
 */
using Newtonsoft.Json.Linq;

namespace IBM.Fenmeto
{
    public class WLAction
    {
        private readonly string action;
        private readonly JObject data;
        private readonly string tag;

        public WLAction(string action, JObject data, string tag)
        {
            this.action = action;
            this.data = data;
            this.tag = tag;
        }

        public string getAction()
        {
            return action;
        }

        public JObject getData()
        {
            return data;
        }

        public string getTag()
        {
            return tag;
        }
    }
}
