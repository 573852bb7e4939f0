/*
 * Static helpers for the request code: form-encoding name/value lists, quote trimming, debug
 * logging and pulling a JSON object out of response text.
 */
namespace IBM.Fenmeto
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Newtonsoft.Json.Linq;
	using Newtonsoft.Json;
	using System.Web;
	
	internal class WLUtils
	{
	
		/// <summary>
		/// Joins pairs as name, EQUALS, encoded value, separated by AMPERSAND; only values are
		/// URL-encoded (a space becomes +), names go as they are, and an empty list gives an empty
		/// string.
		/// </summary>
		internal static String UrlEncode(List<NameValuePair> parms)
		{
			String encodedParam = "";
			IEnumerator<NameValuePair> iter = parms.GetEnumerator();
			bool isFirst = true;
			while(iter.MoveNext())
			{
				if (!isFirst)
				{
                    encodedParam += WLConsts.AMPERSAND;
				}
				else
				{
					isFirst = false;
				}
				NameValuePair param = iter.Current;
                encodedParam += param.Name + WLConsts.EQUALS + HttpUtility.UrlEncode(param.Value);
			}
			return encodedParam;
		}
        
		/// <summary>
		/// Same format for a dictionary, in its enumeration order.
		/// </summary>
		internal static String UrlEncode(Dictionary<string, string> parms)
		{
			String encodedParam = "";
			bool isFirst = true;
			foreach(KeyValuePair<string, string> param in parms)
			{
				if (!isFirst)
				{
                    encodedParam += WLConsts.AMPERSAND;
				}
				else
				{
					isFirst = false;
				}
                encodedParam += param.Key + WLConsts.EQUALS + HttpUtility.UrlEncode(param.Value);
			}
			return encodedParam;
		}
		
		
		internal static string trimDoubleQuotes(string str)
		{
			// Removes every leading and trailing DOUBLEQUOTES character, not just one pair.
			return str.Trim(WLConsts.DOUBLEQUOTES);
		}
		
		
		internal static bool isStringEmpty(string s)
		{
			return s == null || s.Length == 0;
		}
		
		internal static void LOG(string str)
		{
            // Debug.WriteLine output appears only in debug builds.
            System.Diagnostics.Debug.WriteLine(str);
		}
		
		internal static void LOG(string str, Exception e)
		{
		    System.Diagnostics.Debug.WriteLine(str);
		    System.Diagnostics.Debug.WriteLine("Error: " + e.Message);
		}
		
		internal static JObject parseResponseTextToJSON(string responseText)
		{
			// Takes the text from the first { to the last } so wrapped JSON still parses:
			// abc{"a":1}xyz gives start 3, end 10 and the object {"a":1}. No braces, or a } only
			// before the first {, gives null, as does a parse error.
			int start = responseText.IndexOf('{');
			int end = (responseText.LastIndexOf('}')) + 1;
									
			if (start == -1 || end <= start)
			{
				return null;
			}
			
			string jsonText = responseText.Substring(start, end - start);
			try
			{
				JObject jsonResponse = JObject.Parse(jsonText);
				return jsonResponse;
			} catch (System.Exception e)
			{
				// Sometime this parsing fails...
				LOG("Could not read JSON from response with text " + jsonText + ". Error is " + e.Message);
				return null;
			}
		}
	}
}
