/*
 * Keeps a static cookie container and persists its cookies for the app URL in a stored preference,
 * as one string of name=value pairs joined by ";" that leaves out JSESSIONID. Loading parses that
 * string back into the container, and storing rebuilds it from the container, so the two must keep
 * the same format.
 */
namespace IBM.Fenmeto
{
  using System;
  using System.IO.IsolatedStorage;
  using System.Net;

  internal class WLCookieManager
  {
    internal static CookieContainer cookieContainer = new CookieContainer();

    private static WLConfig wlConfig = WLConfig.getWLConfig();
    private static string COOKIEHEADERKEY = "cookieHeader";
    private static string JSESSIONID = "JSESSIONID";

    private static string cookieString;

    internal static string getCookieString()
    {
      return cookieString;
    }

    internal static void setCookieString(string cookieStr)
    {
      cookieString = cookieStr;
    }

    internal static void clearCookies()
    {
      // Replaces the container instead of emptying it, so code still holding the old object keeps
      // its cookies.
      cookieContainer = new CookieContainer();
    }

    public static CookieContainer loadCookiesFromIsolatedStorage()
    {
      try
      {
        cookieString = wlConfig.readWLPref(COOKIEHEADERKEY);
      }
       catch (IsolatedStorageException e)
      {
        throw e;
      }
      CookieCollection cookieCollection = new CookieCollection();
      if (!String.IsNullOrEmpty(cookieString))
      {
        // Stored format is name=value pairs joined by ";". A value may itself contain "=", so
        // only the first one splits name from value.
        string[] cookies = cookieString.Split(';');
        foreach (string cookie in cookies)
        {
          string[] name_value = cookie.Split(new char[] { '=' }, 2);
          // Entries without "=" are skipped; for example, "a=1; b" gives only cookie a with value
          // 1.
          if (name_value.Length == 2)
          {
            cookieCollection.Add(new Cookie(name_value[0].Trim(), name_value[1].Trim()));
          }
        }
        // Added to the existing container, so loading twice keeps earlier cookies and replaces any
        // with the same name.
        cookieContainer.Add(new Uri(WLConfig.getWLConfig().getAppURL()), cookieCollection);
      }
      return cookieContainer;
    }

    public static void storeCookiesInIsolatedStorage()
    {
      CookieCollection cookieCollection = cookieContainer.GetCookies(new Uri(WLConfig.getWLConfig().getAppURL()));
      string cookieString = "";
      foreach (Cookie cookie in cookieCollection)
      {
        // JSESSIONID is left out, so the session cookie is never written to storage.
        if (!cookie.Name.Equals(JSESSIONID))
        {
          cookieString += cookie.Name + "=" + cookie.Value + ";";
        }
      }

      if (cookieString.Length > 0)
      {
        // remove the last ";"
        cookieString = cookieString.Substring(0, cookieString.Length - 1);
      }

      try
      {
        // Failures writing the preference are ignored and not reported to the caller.
        wlConfig.writeWLPref(COOKIEHEADERKEY, cookieString);
      }
       catch (IsolatedStorageException )
      {
      }
    }
  }
}
