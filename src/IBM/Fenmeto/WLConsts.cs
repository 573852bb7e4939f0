/*
 * Holds the string and character constants shared across the client. They cover push field names,
 * setting keys and the properties file name, and HTTP header names and values. They also cover
 * request paths and parameters, challenge realm names, JSON key names, and the fields and
 * localization ids used by the remote-disable handler. All are static readonly, fixed when the
 * type is initialized.
 */
namespace IBM.Fenmeto
{
  internal class WLConsts
  {
    // Push Notifications
    internal static readonly string PUSH_CHANNEL_NAME = "WLPushChannel";
    /// <summary>
    /// Field names for push subscription data; the app user id and the login user id are kept as
    /// separate fields.
    /// </summary>
    internal static readonly string NOTIFICATION_SUBSCRIPTION_STATE = "notificationSubscriptionState";
    internal static readonly string TOKEN_FIELD = "token";
    internal static readonly string SERVER_APPUSERID_FIELD = "userId";
    internal static readonly string SERVER_LOGINUSERID_FIELD = "login_userId";
    internal static readonly string EVENTSOURCES_FIELD = "eventSources";
    internal static readonly string TAGS_FIELD = "tags";
    internal static readonly string ALIAS_FIELD = "alias";

    /// <summary>
    /// Properties file name, setting keys such as wlServerHost and wlAppVersion, and the two custom
    /// x-wl header names.
    /// </summary>
    internal static readonly string WL_CLIENT_PROPS_NAME = "wlclient.properties";
    internal static readonly string WL_X_VERSION_HEADER = "x-wl-app-version";
    internal static readonly string WL_X_PLATFORM_VERSION = "x-wl-platform-version";
    internal static readonly string WL_APP_VERSION = "wlAppVersion";
    internal static readonly string WL_APP_ID = "wlAppId";
    internal static readonly string WL_SERVER_HOST = "wlServerHost";
    internal static readonly string WL_SERVER_PROTOCOL = "wlServerProtocol";
    internal static readonly string WL_SERVER_PORT = "wlServerPort";
    internal static readonly string WL_SERVER_CONTEXT = "wlServerContext";
    internal static readonly string WL_ENVIRONMENT = "wlEnvironment";
    internal static readonly string WL_PLATFORM_VERSION = "wlPlatformVersion";
    internal static readonly string WL_SERVICE_NAME = "wlMPNSServiceName";
    internal static readonly string WL_LANGUAGE_PREFS = "languagePreferences";
    internal static readonly string WL_IS_HIDE_CLOSE_BUTTON = "isHideCloseButtonOnRemoteDisableDialogue";
    internal static readonly string WL_SERVER_URL = "WLServerURL";
    internal static readonly string WL_DIRECT_UPDATE_PUBLIC_KEY = "wlSecureDirectUpdatePublicKey";
    /// <summary>
    /// Header name and value that together mark a gzip-encoded body.
    /// </summary>
    internal static readonly string WL_CONTENT_ENCODING_HDR = "Content-Encoding";
    internal static readonly string WL_GZIP_HDR = "gzip";
    /// <summary>
    /// Localization id of the Upgrade button in the remote-disable dialog, looked up through
    /// getGlobalizedMesage.
    /// </summary>
    internal static readonly string UPGRADE_ID = "UPGRADE";

    /// <summary>
    /// Single-character strings for joining text; the char array forms below suit string.Split,
    /// which takes a char array.
    /// </summary>
    internal static readonly string HASH = "#";
    internal static readonly string AMPERSAND = "&";

    internal static readonly string EQUALS = "=";


    internal static readonly char DOUBLEQUOTES = '"';
    internal static readonly char[] COMMA = { ',' };
    internal static readonly char[] SEMICOLON = { ';' };
    internal static readonly char[] EQUALSIGN = { '=' };
    /// <summary>
    /// Header names and values for the authentication exchange; X-Requested-With set to
    /// XMLHttpRequest is the common marker of a script-made request.
    /// </summary>
    internal static readonly string AUTHENTICATION_FAILURE = "WL-Authentication-Failure";
    internal static readonly string REASON = "reason";
    internal static readonly string CHALLENGES = "challenges";
    internal static readonly string COOKIE = "cookie";
    internal static readonly string POST = "POST";
    internal static readonly string GET = "GET";

    internal static readonly string AUTHENTICATE = "WWW-Authenticate";

    internal static readonly string COMPOSITE_CHALLENGE = "WL-Composite-Challenge";

    internal static readonly string X_REQUESTED_WITH = "X-Requested-With";

    internal static readonly string XML_HTTP_REQUEST = "XMLHttpRequest";

    internal static readonly string AJAX_REQUEST = "isAjaxRequest";
    internal static readonly string TRUE = "true";
    internal static readonly string AUTHORIZATION = "Authorization";
    internal static readonly string AUTHENTICATION_SUCCESS = "WL-Authentication-Success";
    internal static readonly string ACCEPT_LANGUAGE_HEADER = "Accept-Language";
    internal static readonly string USER_AGENT_HEADER = "User-Agent";

    /// <summary>
    /// Request paths given to makeRequest: connect sends init with action=test, logActivity sends
    /// logactivity with an activity parameter, procedures go to query, and the timer sends
    /// heartbeat.
    /// </summary>
    internal static readonly string INIT_REQUEST_PATH = "init";
    internal static readonly string INVOKE_PROCEDURE_REQUEST_PATH = "query";
    internal static readonly string LOG_ACTIVITY_REQUEST_PATH = "logactivity";
    internal static readonly string ACTION = "action";
    internal static readonly string TEST = "test";
    internal static readonly string ACTIVITY = "activity";

    internal static readonly string HEARTBEAT_REQUEST_PATH = "heartbeat";

    /// <summary>
    /// Realm names under which WLClient registers its four default challenge handlers; registering
    /// another handler under one of them replaces the default.
    /// </summary>
    internal static readonly string ANTI_XSRF_REALM = "wl_antiXSRFRealm";
    internal static readonly string NO_PROVISIONING_REALM = "wl_deviceNoProvisioningRealm";
    internal static readonly string REMOTE_DISABLE_REALM = "wl_remoteDisableRealm";
    internal static readonly string AUTHENTICITY_REALM = "wl_authenticityRealm";

    /// <summary>
    /// Key names for JSON bodies, such as the success flag and the error fields of a reply.
    /// </summary>
    internal static readonly string JSON_KEY_ERROR_MSG = "errorMsg";
    internal static readonly string JSON_KEY_ERROR_CODE = "errorCode";
    internal static readonly string ADAPTER = "adapter";
    internal static readonly string PROCEDURE = "procedure";
    internal static readonly string PARAMETERS = "parameters";
    internal static readonly string JSON_KEY_IS_SUCCESSFUL = "isSuccessful";
    internal static readonly string ID = "id";
    internal static readonly string VERSION = "version";
    internal static readonly string WL_INSTANCE_ID = "WL-Instance-Id";

    /// <summary>
    /// Message type that the remote-disable handler compares: only NOTIFY messages are limited to
    /// one showing per message id.
    /// </summary>
    internal static readonly string NOTIFY_MESAGE = "NOTIFY";

    /// <summary>
    /// Field names that the remote-disable handler reads from challenge and failure objects.
    /// </summary>
    internal static readonly string PROTOCOL_MESSAGE_TYPE = "messageType";
    internal static readonly string PROTOCOL_MESSAGE_ID = "messageId";
    internal static readonly string PROTOCOL_MESSAGE = "message";
    internal static readonly string PROTOCOL_DOWNLOAD_LINK = "downloadLink";

    /// <summary>
    /// Localization ids for the remote-disable dialog title and its Close button.
    /// </summary>
    internal static readonly string ACCESS_DENIED = "ACCESS_DENIED";
    internal static readonly string CLOSE_ID = "CLOSE";
    /// <summary>
    /// Text of the exception thrown when remote-disable JSON cannot be read; a fixed literal, not a
    /// localization id.
    /// </summary>
    internal static readonly string PROTOCOL_ERROR_MESSAGE = "Protocol Error - could not parse JSON object";

    internal static readonly string PUSH_SENDER = "wl.pushSender";
  }
}
