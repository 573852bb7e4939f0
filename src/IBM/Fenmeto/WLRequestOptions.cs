/*
 * Mutable per-request settings read by WLRequest: parameters become the form body, headers are
 * copied onto the HTTP request, and the response listener, invocation context, challenge flag and
 * app user id travel with the call.
 */
namespace IBM.Fenmeto
{
	using System.Collections.Generic;
	using System.Net;
	
	public class WLRequestOptions
	{
		
		private WLResponseListener responseListener;
		
		private Dictionary<string, string> parameters = new Dictionary<string, string>();
		private WebHeaderCollection headers = new WebHeaderCollection();
		
		private object invocationContext;
		
		private bool fromChallenge;
		
		private string appUserId;

		public object getInvocationContext()
		{
			return invocationContext;
		}

		
		public void setInvocationContext(object invocationContext)
		{
			this.invocationContext = invocationContext;
		}

		
		public void addParameter(string name, string value)
		{
			// Dictionary.Add throws on a duplicate name, unlike addHeader, which overwrites.
			this.parameters.Add(name, value);
		}

		
		public string getParameter(string name)
		{
			if (this.parameters == null)
			{
				return "";
			}
			// Throws KeyNotFoundException for a name that was never added.
			return this.parameters[name];
		}

		
		public Dictionary<string, string> getParameters()
		{
			// Returns the live dictionary, so changes made by the caller reach the request body.
			return this.parameters;
		}

		
		public void addParameters(Dictionary<string, string> parameters)
		{
			//Add the parameters one by one to the the existing parameters map
			foreach(KeyValuePair<string, string> pair in parameters)
			{
				// Same duplicate rule as addParameter; pairs added before a throwing one stay in
				// the map.
				this.parameters.Add(pair.Key, pair.Value);
			}
		}

		
		public WLResponseListener getResponseListener()
		{
			return this.responseListener;
		}

		
		public void setResponseListener(WLResponseListener responseListener)
		{
			this.responseListener = responseListener;
		}

		
		public void addHeader(string name, string value)
		{
			this.headers[name] = value;
		}

		
		public void setHeaders(WebHeaderCollection extraHeaders)
		{
			// Replaces the whole collection; null makes WLRequest add no extra headers.
			this.headers = extraHeaders;
		}

		
		public WebHeaderCollection getHeaders()
		{
			return this.headers;
		}

		
		internal bool isFromChallenge()
		{
			return this.fromChallenge;
		}

		
		internal void setFromChallenge(bool flag)
		{
			this.fromChallenge = flag;
		}

		
		public string getAppUserId()
		{
			return this.appUserId;
		}

		
		public void setAppUserId(string appUserId)
		{
			this.appUserId = appUserId;
		}
	}
}
