using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IBM.Fenmeto
{
    /// <summary>
    /// Encapsulates the invocation data for a procedure.
    /// </summary>
	public class WLProcedureInvocationData
	{
		private Object[] parameters;
		private String adapter;
		private String procedure;

		/// <summary>
		/// Create an object with details about a procedure to invoke on an HTTP adapter.
		/// </summary>
		/// <param name="adapter">String the name of the adapter.</param>
		/// <param name="procedure">String the name of the procedure.</param>
		public WLProcedureInvocationData(String adapter, String procedure)
		{
			this.adapter = adapter;
			this.procedure = procedure;
		}

		/// <summary>
		/// Set the parameters the procedure expects, as an Array.
		/// </summary>
		/// <param name="parameters">Object[] Array of parameters to be sent with the request.</param>
		public void setParameters(Object[] parameters)
		{
			this.parameters = parameters;
		}

		/// <summary>
		/// retrieves the Invocation Data Map JSON.
		/// </summary>
		public Dictionary<String, String> getInvocationDataMap()
		{
			Dictionary<String, String> map = new Dictionary<String, String>();

			JArray jsonParams = new JArray();

			// Null parameters still produce an empty JSON array, so the parameters entry is always
			// present.
			if (parameters != null)
			{
                for (int i = 0; i < parameters.Length; i++)
                {
                    try
                    {
                        // Each value is turned into a JSON token by Json.NET; the writer exception
                        // is rethrown as a plain Exception that keeps only its message.
                        jsonParams.Add(parameters[i]);
                    }
                    catch (JsonWriterException e)
                    {
                        throw new Exception(e.Message);
                    }
                }
			}
			
			map.Add(WLConsts.ADAPTER, adapter);
			map.Add(WLConsts.PROCEDURE, procedure);
			// The parameters are sent as one JSON array string, for example ["a",2] for parameters
			// {"a", 2}.
			map.Add(WLConsts.PARAMETERS, jsonParams.ToString());
			
			return map;
		}
	}

	/// <summary>
	/// Exception thrown when a procedure invocation returns an exception on the server side.
	/// Unlike a WLFailResponse, this is an unrecoverable error that the user cannot resolve.
	/// </summary>
	public class WLProcedureInvocationFailResponse : WLFailResponse
	{

		private static readonly string JSON_KEY_ERROR_MESSAGES = "errors";

		private JObject jsonResult;

		public WLProcedureInvocationFailResponse(WLResponse response) : base(response)
		{
		}

		/// <summary>
		/// Copies and converts a WLFailResponse into a specific
		/// WLProcedureInvocationFailResponse.
		/// </summary>
		/// <param name="response">WLFailResponse response object to be converted.</param>
		public WLProcedureInvocationFailResponse(WLFailResponse response) : base(response)
		{
			// The code and message copied from the source override whatever the base constructor
			// parsed from the copied body.
			setErrorCode(response.getErrorCode());
			setErrorMsg(response.getErrorMsg());
		}

		/// <summary>
		/// Parses the error messages from the server in JSON format.
		/// </summary>
		/// <returns>List of error messages for procedure invocation, or an empty list if no server errors were defined within the procedure.</returns>
		public List<String> getProcedureInvocationErrors()
		{
			List<String> errors = new List<String>();

			try
			{
				// Parsing happens on first use inside the try, but only a reader exception is
				// caught; a body without braces gives a null result and no errors.
				if (getResult() != null && getResult()[JSON_KEY_ERROR_MESSAGES] != null)
				{
					errors = getResult()[JSON_KEY_ERROR_MESSAGES].Values<String>().ToList();
				}
			}
			catch (JsonReaderException e)
			{
				//ignore
			}

			return errors;
		}

		/// <summary>
		/// Retrieves the returned JSON from the server in the format of JSONObject.
		/// </summary>
		/// <returns>JObject copy of the responseJSON</returns>
		public JObject getResult()
		{
			// The result is cached after the first successful parse; an empty body, or one without
			// a '{' before its last '}', returns null.
			if (jsonResult == null && responseText != null && responseText.IndexOf("{") >= 0 && responseText.LastIndexOf("}") > responseText.IndexOf("{"))
			{
				int start = responseText.IndexOf("{");
				int end = responseText.LastIndexOf("}") + 1;
				String subString = responseText.Substring(start, end - start);
				jsonResult = JObject.Parse(subString);
			}
			return jsonResult;
		}

		/// <summary>
		/// Get the JSON object from the response.
		/// </summary>
		/// <returns>JObject representation of the response.</returns>
		public JObject getJSONResult()
		{
			return getResult();
		}
	}

    /// <summary>
    /// Represents the result from a procedure invocation on an HTTP Adapter.  Note that this doesn't mean
    /// the procedure completed successfully, only that the HTTP request made it to the Fenmeto Server.
    /// </summary>
	public class WLProcedureInvocationResult : WLResponse
	{
		private JObject jsonResult;

		public WLProcedureInvocationResult(WLResponse response) : base(response)  {}

        /// <summary>
        /// Provides a value if the response for the procedure invocation states the procedure invocation was 
        /// successful.
        /// </summary>
        /// <returns>Global isSuccessful variable stored in the JSON response result.</returns>
		public Boolean isSuccessful()
		{
            Boolean successful = false;

            try{
                // The success flag is read from the JSON result, and a reader exception or a body
                // without JSON leaves false. When the flag is absent the Value call gives the
                // default for Boolean.
                successful = getResult() != null && getResult().Value<Boolean>(WLConsts.JSON_KEY_IS_SUCCESSFUL);
            }
            catch (JsonReaderException e)
			{

			}
			return successful;
		}

        /// <summary>
        /// Retrieves the returned JSON from the server.
        /// </summary>
        public JObject getResult()
		{
			// A null body, or one without a '{' before its last '}', leaves the result null.
			if (jsonResult == null && responseText != null && responseText.IndexOf("{") >= 0 && responseText.LastIndexOf("}") > responseText.IndexOf("{"))
			{
				int start = responseText.IndexOf("{");
				int end = responseText.LastIndexOf("}") + 1;
				string subString = responseText.Substring(start, end - start);

				jsonResult = JObject.Parse(subString);
			}

			return jsonResult;
		}

        /// <summary>
        /// Generates a string representation of this object.
        /// </summary>
		public String toString()
		{
            // Calls isSuccessful first, which fills the cached result, so the result printed after
            // it is already parsed.
            return "WLProcedureInvocationResult [isSuccessful=" + isSuccessful() + ", result=" + jsonResult + "]";
		}
	}

}
