using Cordova.Extension.Commands;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace IBM.Fenmeto
{
    /// <summary>
    /// Routes actions between the web and native layers. Each direction has its own receiver list
    /// and its own cache of undelivered actions.
    /// </summary>
    public class WLActionSender
    {
        private static readonly string TAG = "WLActionSender";

        private static WLActionSender instance = null;

        private List<WLActionReceiverInternal> webActionReceivers;
        private List<WLActionReceiverInternal> nativeActionReceivers;

        private List<WLAction> wlActionCacheForWeb;
        private List<WLAction> wlActionCacheForNative;

        /*
         * Caches actions sent by web or native.
         * This is useful either when sendActionToNative is called before
         * receivers are registered (page is still loading), or
         * sendActionToJS is called before javascript has registered a receiver
         * actions will be sent to receivers once they are registered
         */
        private WLActionSender()
        {
            webActionReceivers = new List<WLActionReceiverInternal>();
            nativeActionReceivers = new List<WLActionReceiverInternal>();
            wlActionCacheForWeb = new List<WLAction>();
            wlActionCacheForNative = new List<WLAction>();
        }

        public static WLActionSender getInstance()
        {

            if (instance == null)
            {
                // Created lazily on first use.
                instance = new WLActionSender();
            }
            return instance;
        }

        /**
         * Add a receiver for native or Web actions. A native receiver is only added
         * once. This method also tries to send cached messages.
         */
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void addActionReceiver(WLActionReceiver wlActionReceiver, bool isJavaScriptActionReceiver, string tag)
        {
            WLActionReceiverInternal wlActionReceiverWrapper = new WLActionReceiverInternal(wlActionReceiver, tag);
            if (isJavaScriptActionReceiver)
            {
                WLUtils.LOG(TAG + " addActionReceiver :: JavaScript WLActionReceiver");
                webActionReceivers.Add(wlActionReceiverWrapper);
                // Web receivers are not deduplicated. Adding the same receiver twice registers it
                // twice, and both entries get each matching action.
                tryToSendCachedActions(wlActionCacheForWeb, wlActionReceiverWrapper);
            }
            else
            {
                // Drops every earlier registration of this native receiver, under any tag, so it
                // is held once.
                removeActionReceiverInternal(wlActionReceiver, nativeActionReceivers);
                WLUtils.LOG(TAG + " addActionReceiver :: native WLActionReceiver");
                nativeActionReceivers.Add(wlActionReceiverWrapper);
                tryToSendCachedActions(wlActionCacheForNative, wlActionReceiverWrapper);
            }
        }

        /**
         * Try to send the cached action to the received action.
         * 
         * wlActionReceiverInternal - the receiver
         */
        private void tryToSendCachedActions(List<WLAction> wlActionArray, WLActionReceiverInternal wlActionReceiverInternal)
        {
            // Iterates a snapshot because delivered actions are removed from the live list inside
            // the loop.
            foreach (WLAction wlAction in wlActionArray.ToList())
            {
                WLUtils.LOG(TAG + " tryToSendCachedAction :: " +
                        "action :: " + wlAction.getAction() + ", data :: " + wlAction.getData() +
                        ", tag :: " + wlAction.getTag());
                if (shouldDeliverAction(wlActionReceiverInternal, wlAction))
                {
                    WLUtils.LOG(TAG + " tryToSendCachedAction :: action delivered and erased from cache");
                    // Removed before the callback runs. Each cached action therefore goes to at
                    // most one receiver, the first matching one registered.
                    wlActionArray.Remove(wlAction);
                    wlActionReceiverInternal.getWLActionReceiver().onActionReceived(wlAction.getAction(), wlAction.getData());
                }
            }
        }

        /// <summary>
        /// Untagged receivers get only untagged actions. Tagged receivers get only actions with an
        /// equal tag (ordinal, case-sensitive). Example: receiver "a" gets action "a" but not "b"
        /// or untagged; an untagged receiver never gets action "a".
        /// </summary>
        private bool shouldDeliverAction(WLActionReceiverInternal wlActionReceiverInternal, WLAction wlAction)
        {
            if (wlActionReceiverInternal == null || wlActionReceiverInternal.getWLActionReceiver() == null ||
                    wlAction == null)
            {
                return false;
            }
            string receiverTag = wlActionReceiverInternal.getTag();
            string actionTag = wlAction.getTag();

            if (receiverTag == null && actionTag == null)
            {
                return true;
            }
            else if (receiverTag != null)
            {
                return receiverTag.Equals(actionTag);
            }
            else
            {
                return false;
            }

        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void removeActionReceiver(WLActionReceiver wlActionReceiver, bool isJavaScriptActionReceiver)
        {
            if (isJavaScriptActionReceiver)
            {
                WLUtils.LOG(TAG + " removeActionReceiver :: JavaScript WLActionReceiver");
                removeActionReceiverInternal(wlActionReceiver, webActionReceivers);
            }
            else
            {
                WLUtils.LOG(TAG + " removeActionReceiver :: native WLActionReceiver");
                removeActionReceiverInternal(wlActionReceiver, nativeActionReceivers);
            }
        }

        /**
         * Check equality on WLActionReceiver and not WLActionReceiverWrapper in case the same
         * WLActionReceiver was added with 2 different tags, we still want to remove both
         */
        private void removeActionReceiverInternal(WLActionReceiver wlActionReceiver, List<WLActionReceiverInternal> wlActionReceiverWrappers)
        {
            WLUtils.LOG(TAG + " removeActionReceiverWrapper");
            // Iterates a snapshot because matches are removed from the live list inside the loop.
            foreach (WLActionReceiverInternal wlActionReceiverWrapper in wlActionReceiverWrappers.ToList())
            {
                if (wlActionReceiverWrapper.getWLActionReceiver() == wlActionReceiver)
                {
                    WLUtils.LOG(TAG + " removeActionReceiverWrapper :: removed :: " + wlActionReceiverWrappers.Count());
                    // Keeps going after a match, so every registration of the receiver is removed.
                    wlActionReceiverWrappers.Remove(wlActionReceiverWrapper);
                }
            }
        }

        /**
         * Sends an action to all registered WLActionReceivers for web - caches the action
         * if no receiver can be found
         */
        public void sendActionToJS(WLAction wlAction)
        {
            WLUtils.LOG(TAG + " sendActionToJS :: action :: " + wlAction.getAction() +
                    ", data :: " + wlAction.getData() + ", tag :: " + wlAction.getTag());

            sendAction(wlAction, webActionReceivers, wlActionCacheForWeb);
        }

        /**
         * Sends an action to all registered WLActionReceivers for native - caches the action
         * if no receiver can be found
         */
        public void sendActionToNative(WLAction wlAction)
        {
            WLUtils.LOG(TAG + " sendActionToNative :: action :: " + wlAction.getAction() +
                    ", data :: " + wlAction.getData() + ", tag :: " + wlAction.getTag());
            sendAction(wlAction, nativeActionReceivers, wlActionCacheForNative);
        }

        /**
         * Send the action to the corresponding WLActionReceiverInternal. If no receivers are available, it is cached
         */
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void sendAction(WLAction wlAction, List<WLActionReceiverInternal> wlActionReceiversArray, List<WLAction> wlActionCacheArray)
        {
            WLUtils.LOG(TAG + " sendAction :: wlAction:: " + wlAction.getAction());
            bool delivered = false;

            // deliver seach WLAction to listeners that have the same tag
            // A copy is walked, so a receiver may add or remove receivers while it is called.
            foreach (WLActionReceiverInternal wlActionReceiverInternal in wlActionReceiversArray.ToList())
            {
                // Every matching receiver gets the action, not only the first.
                if (shouldDeliverAction(wlActionReceiverInternal, wlAction))
                {
                    WLUtils.LOG(TAG + " sendAction :: delivery success");
                    wlActionReceiverInternal.getWLActionReceiver().onActionReceived(wlAction.getAction(), wlAction.getData());
                    delivered = true;
                }
            }

            // Cached only when no receiver matched. A later registration with a matching tag takes
            // it out of the cache.
            if (!delivered)
            {
                WLUtils.LOG(TAG + " sendAction :: could not be delivered, caching");
                wlActionCacheArray.Add(wlAction);
            }
        }
    }
}
