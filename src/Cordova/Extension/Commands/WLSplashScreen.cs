/*
 * Cordova command that forwards show and hide calls to the splash screen methods on the WL
 * singleton. Both methods ignore the options string.
 */
using System.Windows;
using WPCordovaClassLib.Cordova.Commands;

namespace Cordova.Extension.Commands
{
    public class WLSplashScreen : BaseCommand
    {
        private IBM.Fenmeto.WLSplashScreenView splashScreenView = IBM.Fenmeto.WLSplashScreenView.getInstance();

        public void show(string options)
        {
			IBM.Fenmeto.WL.getInstance().showSplashScreen();
        }

        public void hide(string options)
        {
 			IBM.Fenmeto.WL.getInstance().hideSplashScreen();
        }
    }
}
