using System;

using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using Newtonsoft.Json.Linq;

namespace IBM.Fenmeto
{
    /// <summary>
    /// This is the base class for all challenge handlers.
    /// Custom challenge handlers that inherit from this class typically override the inherited handleChallenge
    /// method so as to handle their specific type of challenge.
    /// </summary>

    public abstract class BaseChallengeHandler<T>
    {
        private String realm;

        /// <summary>
        /// Challenge handling related attributes
        /// These are used internally by the framework, specifically when a challenge 
        /// is received by the WLRequestListener
        /// </summary>
        internal WLRequest activeRequest;

        /// <summary>
        /// Requests that hit this realm's challenge while another request is being answered. They
        /// are held here until the active request finishes or fails.
        /// </summary>
        private List<WLRequest> requestWaitingList;

        /// <summary>
        /// A challenge has been received, and this callback is called by the framework for calling
        /// custom coed that handles the challenge.
        /// For authentication, this method typically displays the authentication form.
        /// </summary>
        /// <param name="challenge"> The server challenge object</param>
        public abstract void handleChallenge(T challenge);

        /// <summary>
        /// Return the name of the realm that is bound to this handler.
        /// </summary>
        public String getRealm()
        {
            return realm;
        }
        /// <summary>
        /// Constructor - creates a custom challenge handler bound to the specific realm supplied as an argument.
        /// </summary>
        /// <param name="realm">
        /// The name of the realm to be bound to this handler.
        /// </param>
        public BaseChallengeHandler(String realm)
        {
            this.realm = realm;
            this.requestWaitingList = new List<WLRequest>();
        }

        /// <summary>
        /// Internal method that is used by the framework.
        /// Starts the process of handling a challenge, updating the internal states of the realm-specific challenge handler.
        /// </summary>
        internal void startHandleChallenge(WLRequest request, T challenge)
        {
            // Only the first ordinary request becomes active and reaches handleChallenge; later
            // ones are queued and return without calling it. Requests marked isFromChallenge skip
            // this bookkeeping and always reach handleChallenge.
            lock (this)
            {
                if (request.getOptions().isFromChallenge() == false)
                {
                    if (activeRequest != null)
                    {
                        requestWaitingList.Add(request);
                        return;
                    }
                    activeRequest = request;
                }
            }

            // This is called outside the lock, so custom code that shows UI or waits does not hold
            // the handler's lock.
            handleChallenge(challenge);
        }

        /// <summary>
        /// This method is called by the framework to clean up after a requests submission has failed.
        /// </summary>
        protected void submitFailure(WLResponse wlResponse)
        {
            // On failure the queued requests are dropped without removeExpectedAnswer, unlike
            // releaseWaitingList.
            clearChallengeRequests();
        }

        private void clearChallengeRequests()
        {
            // lock(this) and MethodImplOptions.Synchronized on instance methods both lock this
            // object, so these methods exclude one another.
            lock (this)
            {
                activeRequest = null;
                clearWaitingList();
            }
        }

        //    These methods are marked as synchronized because they are each called from challenge handling 
        //    in other threads. 
        //    They use local mutable state that is also accessed by WLRequestListener

        /// <summary>
        /// Internal callback for the framework after we received challenge and we want to remove ourselves
        /// from the waiting list.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void releaseWaitingList()
        {
            // Each waiting request stops expecting an answer for this realm before the list is
            // emptied.
            foreach (WLRequest req in requestWaitingList)
            {
                req.removeExpectedAnswer(realm);
            }
            clearWaitingList();
        }

        /// <summary>
        /// Internal method that is used by the framework.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void clearWaitingList()
        {
            requestWaitingList.Clear();
        }
    }
}
