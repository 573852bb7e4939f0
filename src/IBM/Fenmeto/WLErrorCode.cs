/*
 * Models error codes as named instances, each with a name and a description, plus a lookup by
 * name. The static fields are created first, in declaration order, and the name map after them.
 * The static constructor then builds a throwaway instance whose constructor registers all nine
 * codes in the map, so valueOf finds them by name. An unknown name gets a fresh code with that
 * name and an empty description.
 */
namespace IBM.Fenmeto
{
  using System.Collections.Generic;
  using System.Linq;

  public class WLErrorCode
  {
    public static readonly WLErrorCode UNEXPECTED_ERROR = new WLErrorCode("UNEXPECTED_ERROR", "Unexpected errorCode occurred. Please try again.");

    public static readonly WLErrorCode REQUEST_TIMEOUT = new WLErrorCode("REQUEST_TIMEOUT", "Request timed out.");

    public static readonly WLErrorCode UNRESPONSIVE_HOST = new WLErrorCode("UNRESPONSIVE_HOST", "The service is currently not available.");

    public static readonly WLErrorCode PROCEDURE_ERROR = new WLErrorCode("PROCEDURE_ERROR", "Procedure invocation errorCode.");

    public static readonly WLErrorCode PROCEDURE_PROTECTED_ERROR = new WLErrorCode("PROCEDURE_PROTECTED_ERROR", "Procedure is protected.");

    public static readonly WLErrorCode APP_VERSION_ACCESS_DENIAL = new WLErrorCode("APP_VERSION_ACCESS_DENIAL", "Application version denied.");

    public static readonly WLErrorCode APP_VERSION_ACCESS_NOTIFY = new WLErrorCode("APP_VERSION_ACCESS_NOTIFY", "Notify application version changed.");

    public static readonly WLErrorCode REQUEST_CANCELED = new WLErrorCode("REQUEST_CANCELED", "The request to the server was canceled. Retry the operation.");

    public static readonly WLErrorCode AUTHORIZATION_FAILURE = new WLErrorCode("AUTHORIZATION_FAILURE", "Failure during authorizatation sequence.");



    /// <summary>
    /// The known codes by name, filled by the parameterless constructor that the static
    /// constructor calls, so valueOf returns the static field of a known name.
    /// </summary>
    private static Dictionary<string, WLErrorCode> errorCodes = new Dictionary<string, WLErrorCode>();
    private readonly string description;

    private readonly string name;

    private WLErrorCode()
    {
      errorCodes.Add("UNEXPECTED_ERROR", UNEXPECTED_ERROR);
      errorCodes.Add("REQUEST_TIMEOUT", REQUEST_TIMEOUT);
      errorCodes.Add("UNRESPONSIVE_HOST", UNRESPONSIVE_HOST);
      errorCodes.Add("PROCEDURE_ERROR", PROCEDURE_ERROR);
      errorCodes.Add("PROCEDURE_PROTECTED_ERROR", PROCEDURE_PROTECTED_ERROR);
      errorCodes.Add("APP_VERSION_ACCESS_DENIAL", APP_VERSION_ACCESS_DENIAL);
      errorCodes.Add("APP_VERSION_ACCESS_NOTIFY", APP_VERSION_ACCESS_NOTIFY);
      errorCodes.Add("REQUEST_CANCELED", REQUEST_CANCELED);
      errorCodes.Add("AUTHORIZATION_FAILURE", AUTHORIZATION_FAILURE);
    }

    static WLErrorCode()
    {
      // Runs after every static field initializer, including errorCodes, so the map exists and all
      // nine codes are non-null when they are added.
      new WLErrorCode();
    }

    private WLErrorCode(string name, string description)
    {
      this.description = description;
      this.name = name;
    }

    public string getDescription()
    {
      return this.description;
    }

    public static WLErrorCode valueOf(string errorCode)
    {
      // The lookup is case-sensitive: "REQUEST_TIMEOUT" returns the shared field, while
      // "request_timeout" returns a new code with an empty description.
      if (errorCodes.Keys.Contains(errorCode))
      {
        return errorCodes[errorCode];
      }
      else
      {
        // New codes are not added to the map, so two lookups of the same unknown name give
        // distinct objects that are not equal by reference.
        return new WLErrorCode(errorCode,"");
      }
    }

    /// <summary>
    /// Lowercase toString does not override object.ToString, so ToString and string concatenation
    /// still give the type name, not this name.
    /// </summary>
    public string toString()
    {
      return this.name;
    }
  }
}
