using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Phone.Tasks;
using System.Globalization;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using FlowDirection = System.Windows.FlowDirection;
using Size = System.Windows.Size;
using Orientation = System.Windows.Controls.Orientation;
using Thickness = System.Windows.Thickness;
using Rect = System.Windows.Rect;

namespace IBM.Fenmeto
{
    /// <summary>
    /// Shows a modal popup with one button per label. Every button closes it, and the first button
    /// can open updateUrl in the browser. The same Popup instance is reused on every call, so a new
    /// dialog replaces the previous content.
    /// </summary>
    internal class WLCustomDialog
    {
        private static readonly int MAX_MSG_HEIGHT = 500;

        private string updateUrl;
        private Popup popup = new Popup();

        /// <summary>
        /// The url is stored before the UI work is queued, so button_Click can read it later.
        /// Calling this again before a click replaces both the url and the popup content.
        /// </summary>
        public void showDialog(string msg, string title, string url, string[] buttons)
        {
            updateUrl = url;
            //execute the dialog creation on the UI thread.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                show(msg, title, buttons);
            });
        }

        ///<summary>
        /// build and show the popup.
        ///</summary>
        private void show(string msg, string title, string[] buttons)
        {
            // Determine the desired size of the popup.
            double rootWidth = Application.Current.Host.Content.ActualWidth;
            double rootHeight = Application.Current.Host.Content.ActualHeight;           

            // Construct the Popup content.
            var panelMain = new StackPanel { Orientation = Orientation.Vertical };

            // Set up the title content.
            var panelTitle = new StackPanel { Orientation = Orientation.Vertical};
            // A brush of the theme's background color, so that its Opacity is not set on the shared
            // PhoneBackgroundBrush that other elements use.
            Brush background = new SolidColorBrush(((SolidColorBrush)Application.Current.Resources["PhoneBackgroundBrush"]).Color);
            background.Opacity = 0.85;
            panelTitle.Background = background;
            panelTitle.Width  = rootWidth;      
            panelTitle.Children.Add(addTextBlock(title, true));

            // Set up the message content.
            var panelMessage = new StackPanel();
            ScrollViewer svMessage = new ScrollViewer();
            svMessage.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            TextBlock txtMessage = addTextBlock(msg, false);
            svMessage.Content = txtMessage;
            // This caps the message panel at 500. The scroll viewer inside it gets a higher cap
            // later, so it can fill the panel completely.
            panelMessage.MaxHeight = MAX_MSG_HEIGHT;
            panelMessage.Orientation = Orientation.Vertical;
            panelMessage.Background = background;
            panelMessage.Width = rootWidth;
            panelMessage.Children.Add(svMessage);

            // Set up the buttons.
            var panelButton = new ButtonPanel();
            panelButton.HorizontalAlignment = HorizontalAlignment.Center;
            var panelButtonWrapper = new StackPanel();
            panelButtonWrapper.Background = background;
            panelButtonWrapper.Children.Add(panelButton);
            panelButtonWrapper.Width = rootWidth;
            int i = 0;
           
            for (i = 0; i < buttons.Length; i++)
            {
                // Only the text before the first ':' is shown, and a label without a colon is
                // shown whole. The index i is kept so that button_Click can recognise the first
                // button.
                String[] btnLabel = buttons[i].Split(':');
                var btnCustom = new CustomDialogButton(i, btnLabel[0]);
                btnCustom.Click += new RoutedEventHandler(button_Click);
                panelButton.Children.Add(btnCustom);
            }
            // size of the floating gap
            var panelScreenWrapper = new StackPanel();
            panelScreenWrapper.Background = (Brush)Application.Current.Resources["TransparentBrush"];
            panelScreenWrapper.Width = rootWidth;

            // Add all of our content to the main panel
            panelMain.Children.Add(panelTitle);
            panelMain.Children.Add(panelMessage);
            panelMain.Children.Add(panelButtonWrapper);
            // The transparent panel at the bottom fills the screen height left below the dialog
            // content, measured before it is laid out.
            panelMain.Measure(new Size(rootWidth, rootHeight));
            panelScreenWrapper.Height = rootHeight - panelMain.DesiredSize.Height;
            panelMain.Children.Add(panelScreenWrapper);
            // Show the Popup.          
            popup.Child = null;
            popup.Child = panelMain;

            // Set RTL layout properties
            if (CultureInfo.CurrentCulture.Name.ToLower().StartsWith("he"))
            {
                panelButton.FlowDirection = FlowDirection.RightToLeft;
                panelMessage.FlowDirection = FlowDirection.RightToLeft;
                panelTitle.FlowDirection = FlowDirection.RightToLeft;
            }
            popup.VerticalOffset = 25;
            popup.HorizontalOffset = 0;
            popup.IsOpen = true;
            // We need to compute the message scroll viewbox height.
            // We only want the scrollbaar to come into play once it takes more than x% of the full screen
            // and to have it take all of the space giving by the parent panel (attribute to parent panel HorizontalAlignment = Stretch}
            // so we just set a height to be slighlty higher than the parent panel and we'll see.. 
            svMessage.MaxHeight = MAX_MSG_HEIGHT + 100;
            // Layout is forced after the popup is opened. The text is measured without a height
            // limit, since the panel is capped at 500; the vertical scrollbar is enabled only when
            // the text is higher than that.
            panelMessage.UpdateLayout();
            txtMessage.Measure(new Size(rootWidth, double.PositiveInfinity));
            svMessage.VerticalScrollBarVisibility = txtMessage.DesiredSize.Height > MAX_MSG_HEIGHT ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        }

        ///<summary>
        /// Internal class to display the modal dialog button
        ///</summary>
        internal class CustomDialogButton : Button
        {
            public CustomDialogButton(int index, String text)
            {
                Index = index;
                Content = text;
            }
            public int Index { get; set; }
        }

        /// <summary>
        /// Titles use PhoneTextTitle2Style in extra bold, and body text uses PhoneTextTitle3Style.
        /// Both wrap and use the theme foreground brush.
        /// </summary>
        private TextBlock addTextBlock(String text, bool isTitle)
        {
            //define title or just text.
            TextBlock txt = new TextBlock();
            txt.Foreground = (Brush)Application.Current.Resources["PhoneForegroundBrush"];
            if (isTitle)
            {
                txt.Style = (Style)Application.Current.Resources["PhoneTextTitle2Style"];
                txt.FontWeight = FontWeights.ExtraBold;
            }
            else
            {
                txt.Style = (Style)Application.Current.Resources["PhoneTextTitle3Style"];
            }
            txt.Text = text;
            txt.TextWrapping = TextWrapping.Wrap;
            txt.LineStackingStrategy = LineStackingStrategy.MaxHeight;
            return txt;
        }

        ///<summary>
        /// When a dialog button is selected, close the dialog and open the update URL if the upgrade button was chosen.
        ///</summary>
        private void button_Click(Object sender, RoutedEventArgs e)
        {
            // The dialog closes for every button. Only index 0 whose upper-cased label equals the
            // UPGRADE_ID message opens the browser, so the match succeeds only when that stored
            // message is itself upper case.
            CustomDialogButton btn = e.OriginalSource as CustomDialogButton;
            popup.IsOpen = false;
            String s = (String)btn.Content;
            if (btn.Index == 0 && s.ToUpper().Equals(WLMessages.getInstance().getMessage(WLConsts.UPGRADE_ID)))
            {
                //launch web url.
                WebBrowserTask wbtask = new WebBrowserTask();
                // UriKind.Absolute throws if updateUrl is relative, and Uri throws if it is null.
                wbtask.Uri = new Uri(updateUrl, UriKind.Absolute);
                wbtask.Show();
            }
        }

        ///<summary>
        /// Internal class to handle auto-scaling of buttons in the modal dialog.
        ///</summary>
        internal class ButtonPanel : Panel
        {
            /// <summary>
            /// Places the buttons left to right in child order at their desired sizes. The returned
            /// size is never smaller than finalSize.
            /// </summary>
            protected override Size ArrangeOverride(Size finalSize)
            {
                finalSize = base.ArrangeOverride(finalSize);
                Size panelSize = new Size(0, 0);
                double offset = 0;

                // Casting in foreach throws InvalidCastException if a child is not a Button.
                foreach (Button b in Children)
                {
                    Size s = b.DesiredSize;
                    Rect bounds = new Rect(offset, 0, s.Width, s.Height);
                    b.Arrange(bounds);
                    offset += s.Width;
                    panelSize.Width += s.Width;
                    panelSize.Height = Math.Max(panelSize.Height, s.Height);
                }

                return new Size(Math.Max(panelSize.Width, finalSize.Width), Math.Max(panelSize.Height, finalSize.Height));
            }
            /// <summary>
            /// Buttons wider than twice the tallest button's height count as resizable. When the
            /// total width is too wide, the width left after the other buttons is split evenly
            /// among the resizable ones. Example: available 480, height 70, threshold 140, widths
            /// 100, 300 and 300 give a total of 700. The space left is 480 - 100 = 380, so each of
            /// the two resizable buttons gets 190.
            /// </summary>
            protected override Size MeasureOverride(Size availableSize)
            {
                Size panelSize = new Size(0, 0);
                foreach (Button b in this.Children)
                {
                    b.Measure(availableSize);
                    panelSize.Width += b.DesiredSize.Width;
                    panelSize.Height = Math.Max(panelSize.Height, b.DesiredSize.Height);
                }
                double threshHold = panelSize.Height * 2;

                // Lets be smart, see if one of the children needs a min width, and if so set the 
                // width of all the children to that width
                double sizeAbleChildren = 0;
                double space = availableSize.Width;
                foreach (Button b in this.Children)
                {
                    Size s = b.DesiredSize;
                    if (s.Width > threshHold)
                    {
                        sizeAbleChildren++;
                    }
                    else
                    {
                        space -= b.DesiredSize.Width;
                    }
                }
                // When no width is left over, or nothing is resizable, the widths stay as they are
                // and only the reported width is clamped.
                if (panelSize.Width > availableSize.Width && sizeAbleChildren > 0 && space > 0)
                {
                    double width = space / sizeAbleChildren;
                    foreach (Button b in this.Children)
                    {
                        if (b.DesiredSize.Width > threshHold)
                        {
                            b.Width = width;
                        }
                    }
                }
                return new Size(Math.Min(panelSize.Width, availableSize.Width), panelSize.Height);
            }
        }
    }
}
