/*
 * Handles the remote-disable realm that WLClient registers by default. A challenge brings a
 * message, an id and a type; the message is shown unless it is a NOTIFY whose id equals the one
 * saved in isolated storage, and the id is then sent back as the answer. A failure brings a
 * message and an optional download link, which are shown in a custom dialog. Both dialogs are
 * queued on the UI dispatcher and clear the client's connect-in-progress flag, and unreadable JSON
 * surfaces as a plain protocol-error exception.
 */
namespace IBM.Fenmeto
{
  using System;
  using System.IO.IsolatedStorage;
  using System.Windows;
  using Newtonsoft.Json;
  using Newtonsoft.Json.Linq;

  public class RemoteDisableChallengeHandler : WLChallengeHandler
  {
    public RemoteDisableChallengeHandler(string realm):base(realm)
    {

    }

    public override void  handleSuccess(JObject identity)
    {

    }

    public override void handleChallenge(JObject challenge)
    {
      try
      {
        string message = challenge.Value<string>(WLConsts.PROTOCOL_MESSAGE);
        string messageId = challenge.Value<string>(WLConsts.PROTOCOL_MESSAGE_ID);
        string messageType = challenge.Value<string>(WLConsts.PROTOCOL_MESSAGE_TYPE);

        string storedMessageId = null;
        // The last shown id persists across runs in application settings, which is what limits a
        // NOTIFY to one showing per id.
        if (IsolatedStorageSettings.ApplicationSettings.Contains(WLConsts.PROTOCOL_MESSAGE_ID))
        {
          storedMessageId = (string)IsolatedStorageSettings.ApplicationSettings[WLConsts.PROTOCOL_MESSAGE_ID];
        }

        if (this.isDisplayMessageDialogue(storedMessageId, messageId, messageType))
        {
          this.createAndShowMessageDialogue(message, messageId);
          // Saved only when the message is shown, and Save is called at once rather than left to
          // app shutdown.
          IsolatedStorageSettings.ApplicationSettings[WLConsts.PROTOCOL_MESSAGE_ID] = messageId;
        IsolatedStorageSettings.ApplicationSettings.Save();
      }

      // Answered whether or not a dialog was shown, with the message id as the answer.
      submitChallengeAnswer(messageId);
      }
       catch (JsonReaderException )
      {
        throw new Exception(WLConsts.PROTOCOL_ERROR_MESSAGE);
      }
    }

    private void createAndShowMessageDialogue(string message, string messageId)
    {
      Deployment.Current.Dispatcher.BeginInvoke(delegate()
      {
        MessageBox.Show(message);
      });
      // Cleared as soon as the box is queued, not when the user dismisses it, because BeginInvoke
      // returns at once.
      WLClient.getInstance().connectInProgress = false;
    }

    private bool isDisplayMessageDialogue(string storedMessageId, string messageId, string messageType)
    {
      // Any type other than NOTIFY, including a missing one, is shown whatever the ids are.
      if (messageType == null || !messageType.Equals(WLConsts.NOTIFY_MESAGE))
      {
        return true;
      }

      // For NOTIFY: no saved id, or a saved "7" with an incoming "8", gives true; a saved "7" with
      // an incoming "7" gives false.
      if (storedMessageId == null || !storedMessageId.Equals(messageId))
      {
        return true;
      }

      return false;
    }

    public override void handleFailure(JObject error)
    {
      {
        try
        {
          string message = error.Value<string>(WLConsts.PROTOCOL_MESSAGE);
          // A missing link comes back null, which selects the dialogs that have no Upgrade button.
          string downLoadLink = error.Value<string>(WLConsts.PROTOCOL_DOWNLOAD_LINK);
          this.createAndShowDisableDialogue(message, downLoadLink);
        }
        catch (JsonReaderException)
        {
          throw new Exception(WLConsts.PROTOCOL_ERROR_MESSAGE);
        }
      }
    }

    private void createAndShowDisableDialogue(string message, string downloadLink)
    {
      Deployment.Current.Dispatcher.BeginInvoke(delegate()
      {
        var msg = WLMessages.getInstance();
        WLCustomDialog dialog = new WLCustomDialog();
        // With the close button hidden, a link gives Upgrade only; without a link every case gives
        // Close only; otherwise a link gives both Upgrade and Close.
        if (WLConfig.getWLConfig().isHideCloseButtonOnRemoteDisableDialogue())
        {
          if (downloadLink != null)
          {
            dialog.showDialog(message, msg.getGlobalizedMesage(WLConsts.ACCESS_DENIED), downloadLink,
                new[] { msg.getGlobalizedMesage(WLConsts.UPGRADE_ID) });
          }
          else
          {
            dialog.showDialog(message, msg.getGlobalizedMesage(WLConsts.ACCESS_DENIED), null,
                new[] { msg.getGlobalizedMesage(WLConsts.CLOSE_ID) });
          }
        }
        else
        {
          if (downloadLink != null)
          {
            dialog.showDialog(message, msg.getGlobalizedMesage(WLConsts.ACCESS_DENIED), downloadLink,
                new[] { msg.getGlobalizedMesage(WLConsts.UPGRADE_ID), msg.getGlobalizedMesage(WLConsts.CLOSE_ID) });
          }
          else
          {
            dialog.showDialog(message, msg.getGlobalizedMesage(WLConsts.ACCESS_DENIED), null,
                new[] { msg.getGlobalizedMesage(WLConsts.CLOSE_ID) });
          }
        }
      });
      WLClient.getInstance().connectInProgress = false;
    }
  }
}
