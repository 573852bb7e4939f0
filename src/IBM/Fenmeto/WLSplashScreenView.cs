/*
 * Singleton that builds a full-screen Popup holding a splash image when the class is first used.
 * The image file is chosen by the screen scale factor, and a generic file is used when no match
 * exists in the install folder. show and hide queue their work on the UI dispatcher, so they can
 * be called from any thread, and repeated calls do nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
namespace IBM.Fenmeto
{
    public class WLSplashScreenView
    {
        private Popup popup;
        /// <summary>
        /// Created eagerly when the type is first touched, so the constructor reads
        /// Application.Current.Host at that moment.
        /// </summary>
        private static WLSplashScreenView instance = new WLSplashScreenView();

        private WLSplashScreenView()
        {
            Image scrImg = new Image();
            // Sized once from the host content at construction; later size changes are not applied
            // to the image.
            scrImg.Width = Application.Current.Host.Content.ActualWidth;
            scrImg.Height = Application.Current.Host.Content.ActualHeight;
            scrImg.Stretch = Stretch.Fill;
            BitmapImage img = new BitmapImage();

            int scaleFactor = System.Windows.Application.Current.Host.Content.ScaleFactor;
            String imgName = "";
            // Scale factors 100, 150 and 160 each map to their own file name, and any other value
            // uses the generic image.
            switch (scaleFactor)
            {
                case 100: imgName = "SplashScreenImage.screen-WVGA.jpg";
                    break;
                case 150: imgName = "SplashScreenImage.screen-720p.jpg";
                    break;
                case 160: imgName = "SplashScreenImage.screen-WXGA.jpg";
                    break;
                default: imgName = "SplashScreenImage.jpg";
                    break;
            }
            String namePath = Windows.ApplicationModel.Package.Current.InstalledLocation.Path;

            // Falls back to the generic image when the scale-specific file is not in the package
            // install folder.
            if (!File.Exists(string.Format("{0}\\{1}", namePath, imgName)))
                imgName = "SplashScreenImage.jpg";
            // The relative URI is resolved against the application package, so the file name alone
            // is enough.
            img.UriSource = new Uri(imgName, UriKind.Relative);
            scrImg.Source = img;
            popup = new Popup { IsOpen = false, Child = scrImg };
            popup.HorizontalAlignment = HorizontalAlignment.Center;
            popup.VerticalAlignment = VerticalAlignment.Top;

        }

        public static WLSplashScreenView getInstance()
        {
            return instance;
        }

        public void show()
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                // The check runs inside the queued action, so several queued show calls open the
                // popup only once.
                if (popup.IsOpen)
                    return;
                popup.IsOpen = true;
            });
        }

        public void hide()
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                // Likewise, hide does nothing when the popup is already closed.
                if (!popup.IsOpen)
                    return;
                popup.IsOpen = false;
            });
        }

	}
}
