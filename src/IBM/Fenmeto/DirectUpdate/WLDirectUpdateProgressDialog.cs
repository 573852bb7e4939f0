/*
 * Builds a popup holding a title, a progress bar and a status line, and drives it from the direct
 * update plugin commands. The constructor builds the whole visual tree once and leaves the popup
 * closed; show, hide and update only change its state. Each of those three posts its work to the
 * UI dispatcher, so they can be called from any thread, and their changes apply in the order they
 * were posted.
 */
using System.Windows.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;
using Microsoft.Phone.Controls;
using System.Windows.Controls.Primitives;

namespace IBM.Fenmeto.DirectUpdate
{
    public class WLDirectUpdateProgressDialog
    {
        private ProgressBar prgBar;
        private Popup popup;
        private TextBlock DownloadText;
        private TextBlock DownloadTextTitle;
        private static WLMessages messages = WLMessages.getInstance();

        public WLDirectUpdateProgressDialog()
        {
            Border border = new Border();
            border.BorderThickness = new Thickness(2);
            border.VerticalAlignment = VerticalAlignment.Center;
            border.Margin = new Thickness(10, 0, 10, 0);
            border.HorizontalAlignment = HorizontalAlignment.Center;
	        border.Opacity = 0.9;
            // The whole application is dimmed as soon as a dialog object is constructed, not when
            // it is shown; only hide restores full opacity.
            Application.Current.RootVisual.Opacity = 0.8;

		    StackPanel panel = new StackPanel();
            SolidColorBrush fontColor = new SolidColorBrush();
            fontColor.Color = Color.FromArgb(255, 69, 69, 69);
            panel.Background = fontColor;
            panel.Orientation = Orientation.Vertical;
		
            DownloadTextTitle = new TextBlock();
            DownloadTextTitle.Text = "\n" + messages.getGlobalizedMesage("Title");
            DownloadTextTitle.TextAlignment = TextAlignment.Left;
            DownloadTextTitle.FontSize = 35;
            DownloadTextTitle.Margin = new Thickness(10, 0, 10, 0);
            DownloadTextTitle.TextWrapping = TextWrapping.Wrap;
            DownloadTextTitle.Foreground = new SolidColorBrush(Colors.White);
            // Widths come from the host content's width when the dialog is built, 80 pixels less
            // than the screen content.
            DownloadTextTitle.Width = Application.Current.Host.Content.ActualWidth - 80 ;
            panel.Children.Add(DownloadTextTitle);
            
            prgBar = new ProgressBar();
            // Starts at 0 to 100 and collapsed; update later replaces the range with raw byte
            // counts.
            prgBar.SmallChange = 0.2;
            prgBar.Minimum = 0;
            prgBar.Maximum = 100;
            
            SolidColorBrush backgroundBrush = new SolidColorBrush();
            SolidColorBrush foregroundBrush = new SolidColorBrush();
            foregroundBrush.Color = Color.FromArgb(255, 31, 160, 215);
            backgroundBrush.Color = Color.FromArgb(255, 33, 43, 48);
            prgBar.Background = backgroundBrush;
            prgBar.Foreground = foregroundBrush;

            prgBar.IsIndeterminate = false;
            prgBar.Visibility = Visibility.Collapsed;
            prgBar.Height = 80;
            panel.Children.Add(prgBar);

            StackPanel stackPanelButtons = new StackPanel();
            stackPanelButtons.Orientation = Orientation.Horizontal;

            // Added to the panel but left empty; the visible content is the title, the bar and the
            // status text.
            panel.Children.Add(stackPanelButtons);

            border.Child = panel;

            popup = new Popup();
		
            popup.Child = border;
            // Places the popup about 100 pixels above the vertical middle of the content area.
            popup.VerticalOffset = (Application.Current.Host.Content.ActualHeight / 2) - 100;
            popup.HorizontalOffset = 15;
            popup.IsOpen = false;

            DownloadText = new TextBlock();
            DownloadText.Text = messages.getGlobalizedMesage("Connect") + "\n";
            DownloadText.TextAlignment = TextAlignment.Left;
            DownloadText.TextWrapping = TextWrapping.Wrap;
            DownloadText.FontSize = 25;
            DownloadText.Margin = new Thickness(10,0,10,0);
            DownloadText.Foreground = new SolidColorBrush(Colors.White);
            DownloadText.Width = Application.Current.Host.Content.ActualWidth - 80;
            // Added last, so the status text sits below the progress bar.
            panel.Children.Add(DownloadText);
        }

        public void show()
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                // Resets the text to the connecting message and shows an indeterminate bar until
                // the first update arrives.
                DownloadText.Text = messages.getGlobalizedMesage("Connect") + "\n"; 
            
                popup.IsOpen = true;
                prgBar.Visibility = Visibility.Visible;
                prgBar.IsIndeterminate = true;
            });
        }

        public void hide()
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    popup.IsOpen = false;
                    
                    // Restores the opacity lowered in the constructor, undoing the dimming for the
                    // whole application.
                    Application.Current.RootVisual.Opacity = 1;

                    prgBar.Visibility = Visibility.Collapsed;
                });

        }

        public void update(long totalSize, long completedSize )
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                prgBar.IsIndeterminate = false;
                if (totalSize == 0)
                {
                    //setting progress to maximum anyways if it's zero
                    DownloadText.Text = string.Format(messages.getGlobalizedMesage("Downloading"), "\n", completedSize, 100) + "\n"; 
                }
                else
                {
                    // The format string receives a newline, the completed bytes and a percentage,
                    // e.g. 250 of 1000 gives 25; with a total of 0 the percentage is shown as 100.
                    DownloadText.Text = string.Format(messages.getGlobalizedMesage("Downloading"), "\n", completedSize, (completedSize * 100) / totalSize) + "\n";
                }
                 
                
                // The bar works in bytes, not percent: the value is the completed count and the
                // maximum is the total.
                prgBar.Value = completedSize;
                prgBar.Maximum = totalSize;
            });
        }
    }
}
