/*
 * Pairs a receiver with the tag it was registered under, which WLActionSender compares with each
 * action's tag. A null receiver is refused with a NullReferenceException. A null tag is allowed
 * and matches only untagged actions.
 */
using System;

namespace IBM.Fenmeto
{
    public class WLActionReceiverInternal
    {
        private WLActionReceiver wlActionReceiver;
        private readonly string tag;

        public WLActionReceiverInternal(WLActionReceiver wlActionReceiver, string tag)
        {
            if (wlActionReceiver == null)
            {
                throw new NullReferenceException("wlActionReceiver cannot be null");
            }
            this.wlActionReceiver = wlActionReceiver;
            this.tag = tag;
        }

        public WLActionReceiver getWLActionReceiver()
        {
            return wlActionReceiver;
        }

        public string getTag()
        {
            return tag;
        }
    }
}
