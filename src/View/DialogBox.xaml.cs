/*
 * Shows a modal message box or yes/no question with an optional header, icon and footer hyperlink.
 * The shorter static Show and ShowQuestion overloads fill the missing arguments with null and the
 * program name as title. They pass everything to the seven-argument version, which sets up the
 * window through the instance properties and opens it with ShowDialog. Those properties write to
 * the named XAML elements and collapse an element when its text is missing. A nested helper
 * removes the title-bar icon once the window handle exists.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Runtime.InteropServices;
using ScanOVAL.Model;
using Settings = ScanOVAL.Model.Settings;

namespace ScanOVAL.View
{
    public partial class DialogBox
    {
        #region *** Public functions *** 
        public DialogBox()
        {
            InitializeComponent();
        }

        public TextAlignment MessageTextAlignment
        {
            get { return txBlockMessage.TextAlignment; }
            set { txBlockMessage.TextAlignment = value; }
        }

        public double DialogWidth
        {
            get { return Width; }
            set { Width = value; }
        }

        public string TitleText
        {
            get { return Title; }
            // Null or empty titles are stored as an empty string, so Title never receives null.
            set { Title = string.IsNullOrEmpty(value) ? string.Empty : value; }
        }

        public string HeaderText
        {
            get { return txHeaderText.Text; }
            set
            {
                // Reads MessageText at the moment of assignment, so the 20-unit right margin for a
                // header without a message depends on MessageText being set first. Both static
                // builders assign MessageText before HeaderText in their initializers.
                if (string.IsNullOrEmpty(MessageText)) { txHeaderText.Margin = new Thickness(0, 0, 20, 0); }
                txHeaderText.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
                txHeaderText.Text = value;
            }
        }

        public string MessageText
        {
            get { return txBlockMessage.Text; }
            set
            {
                // Null or empty text collapses the block so it takes no layout space.
                txBlockMessage.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
                txBlockMessage.Text = value;
            }
        }

        public string ExpandedText
        {
            get { return expandedText.Text; }
            set { expandedText.Text = value; }
        }

        public bool ShowExpander
        {
            get { return expander.Visibility == Visibility.Visible; }
            set { expander.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public ImageSource IconSource
        {
            get { return icon.Source; }
            set
            {
                icon.Source = value;
                // Only a non-null image turns the icon on. Assigning null clears the image but
                // leaves the icon's visibility as it is.
                if (value != null) { ShowIcon = true; }
            }
        }

        public Uri FooterLink
        {
            get { return footerHyperlink.NavigateUri; }
            // Null is ignored, so the previous NavigateUri is kept.
            set  {  if (value != null) { footerHyperlink.NavigateUri = value; } }
        }

        public string FooterLinkText
        {
            get { return footerHyperlinkText.Text; }
            set
            {
                footerHyperlinkText.Text = value;
                // Unlike the header and message, only null hides the footer: an empty string still
                // shows the link block.
                footerLinkBlock.Visibility = value != null ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public double IconLeftIndent
        {
            get { return icon.Margin.Left; }
            // Thickness is rebuilt whole, with only the left side replaced and the other three
            // copied from the current margin. For example, margin (5,0,10,0) with value 8 becomes
            // (8,0,10,0).
            set { icon.Margin = new Thickness(value, icon.Margin.Top, icon.Margin.Right, icon.Margin.Bottom); }
        }

        public double IconRightIndent
        {
            get { return icon.Margin.Right; }
            // Same rebuild as the left indent, here replacing only the right side of the margin.
            set { icon.Margin = new Thickness(icon.Margin.Left, icon.Margin.Top, value, icon.Margin.Bottom); }
        }

        public bool ShowIcon
        {
            get { return icon.Visibility == Visibility.Visible; }
            // The null check lets the setter run without failing even when the icon element does
            // not exist yet.
            set { if (icon != null) { icon.Visibility = value ? Visibility.Visible : Visibility.Collapsed; } }
        }
        #endregion

        #region *** Static functions ***
        static public void Show(string message)
        {
            // Shortest form: no owner, no caption, icon or link, and the program name as window
            // title.
            Show(null, message, null, Settings.PROGRAM_NAME, null, null, null);
        }

        static public void Show(Window owner, string message)
        {
            Show(owner, message, null, Settings.PROGRAM_NAME, null, null, null);
        }

        static public void Show (Window owner, string message, string caption)
        {
            Show(owner, message, caption, Settings.PROGRAM_NAME, null, null, null);
        }

        static public void Show(Window owner, string message, string caption, string title)
        {
            Show(owner, message, caption, title, null, null, null);
        }

        static public void Show(Window owner, string message, string caption, string title, ImageSource imgSrc)
        {
            Show(owner, message, caption, title, imgSrc, null, null);
        }

        /// <summary>
        /// A null owner centers the dialog on the screen; otherwise it is centered over the owner.
        /// The call returns only after the dialog closes.
        /// </summary>
        static public void Show(Window owner, string message, string caption, string title, ImageSource imgSrc, Uri uri, string uriText)
        {
            // по окончанию загрузки окна, иначе аттрибуты динамических объектов сбрасываются
            var db = new DialogBox { Owner = owner, ShowExpander = false, TitleText = title, MessageText = message,
                HeaderText = caption, IconSource = imgSrc, FooterLink = uri, FooterLinkText = uriText,
                WindowStartupLocation = owner == null ?
                    WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner };
            // SourceInitialized fires once the window handle exists, which the Win32 calls in
            // RemoveIcon need.
            db.SourceInitialized += (s, e) => IconHelper.RemoveIcon(db); // скрываем иконку
            db.ShowDialog();
        }

        
        public static bool? ShowQuestion(string question)
        {
            // Question overloads fill defaults the same way as Show and pass the dialog's result
            // back.
            return ShowQuestion(null, question, null, Settings.PROGRAM_NAME, null, null, null);
        }

        public static bool? ShowQuestion(Window owner, string question)
        {
            return ShowQuestion(owner, question, null, Settings.PROGRAM_NAME, null, null, null);
        }

        public static bool? ShowQuestion(Window owner, string question, string caption)
        {
            return ShowQuestion(owner, question, caption, Settings.PROGRAM_NAME, null, null, null);
        }

        public static bool? ShowQuestion(Window owner, string question, string caption, string title)
        {
            return ShowQuestion(owner, question, caption, title, null, null, null);
        }

        public static bool? ShowQuestion(Window owner, string question, string caption, string title, ImageSource imgSrc)
        {
            return ShowQuestion(owner, question, caption, title, imgSrc, null, null);
        }

        public static bool? ShowQuestion(Window owner, string question, string caption, string title, ImageSource imgSrc, Uri uri, string uriText)
        {
            // Besides the Show setup, labels the right button No and makes the left button visible
            // as Yes, using localized strings.
            var db = new DialogBox{ Owner = owner, ShowExpander = false, TitleText = title, MessageText = question,
                HeaderText = caption, IconSource = imgSrc, FooterLink = uri, FooterLinkText = uriText,
                WindowStartupLocation = 
                    owner == null ? 
                        WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
                        btnRight = { Content = ScanOVAL.Resources.Resource.DboxNo },
                        btnLeft = { Content = ScanOVAL.Resources.Resource.DboxYes, Visibility = Visibility.Visible }};
            // Yes sets DialogResult to true, which ends the modal loop, so ShowDialog returns
            // true.
            db.btnLeft.Click += (s, e) => { db.DialogResult = true; db.Close(); };
            // по окончанию загрузки окна, иначе аттрибуты динамических объектов сбрасываются  
            db.SourceInitialized += (s, e) => IconHelper.RemoveIcon(db); // скрываем иконку
            // Returns whatever DialogResult holds when the dialog closes. In this code only the
            // Yes path sets it.
            return db.ShowDialog();
        }
        #endregion

        private void footerHyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Passes only the LocalPath part of the link's URI to the helper, not the full URI
            // string.
            HyperLinkHelper.GoToHyperLink(footerHyperlink.NavigateUri.LocalPath);
        }


        /// <summary>
        /// Helper class to remove icon from window title bar
        /// </summary>
        private static class IconHelper
        {
            /// <summary>
            /// user32 entry points used to read and rewrite the window's extended style and to
            /// force the frame to be recalculated.
            /// </summary>
            [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
            private static extern int GetWindowLong(IntPtr hwnd, int index);

            [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
            private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

            [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
            private static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, int width, int height, uint flags);

            [DllImport("user32.dll", EntryPoint = "SendMessage")]
            private static extern IntPtr SendMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

            // constants from winuser.h
            private const int GWL_EXSTYLE = -20;
            /// <summary>
            /// Style and flag values that RemoveIcon combines with bitwise OR.
            /// </summary>
            private const int WS_EX_DLGMODALFRAME = 1;
            private const int SWP_NOSIZE = 1;
            private const int SWP_NOMOVE = 2;
            private const int SWP_NOZORDER = 4;
            private const int SWP_FRAMECHANGED = 32;
            private const uint WM_SETICON = 128;
            
            public static void RemoveIcon(Window window)
            {
                // get the window handle
                var hwnd = new WindowInteropHelper(window).Handle;
                // change the extended window style to not show an icon

                int extendedStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
                // ORs the modal-dialog-frame bit into the current extended style, so all other
                // style bits are kept.
                SetWindowLong(hwnd, GWL_EXSTYLE, extendedStyle | WS_EX_DLGMODALFRAME);
                // NOMOVE, NOSIZE and NOZORDER (2|1|4) plus FRAMECHANGED (32) give flags 39. The
                // zero position and size arguments are ignored, and only the frame is recalculated
                // so the style change shows.
                SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED);
            }
        }
    }
}
