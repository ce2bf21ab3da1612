using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using System.Reflection;

namespace Ellenex.IolinkAnalyzer.Gui
{
    /// <summary>
    /// Interaction logic for MySplashScreen.xaml
    /// </summary>
    internal partial class MySplashScreen : Window
    {
        /// <summary>
        /// Kept as fields so the same delegate instances can be passed to the Remove calls when the
        /// window closes.
        /// </summary>
        private MouseButtonEventHandler myMouseButtonHandler;
        private KeyEventHandler myKeyEventHandler;

        /// <summary>
        /// Get or set whether a mouse click or and key stroke should close this window
        /// </summary>
        public bool CloseOnClickOrButton { get; set; }

        public MySplashScreen()
        {
            InitializeComponent();
            // The bindings in the XAML resolve against this window's own properties, so the grid's
            // data context must be set after InitializeComponent has created LayoutRoot.
            LayoutRoot.DataContext = this;

            // Starts false, so clicks and keys are ignored until a caller opts in.
            CloseOnClickOrButton = false;

            // to enable closing of splash screen on click install 2 event handlers. One for mouse and one for key strokes:
            myMouseButtonHandler = new MouseButtonEventHandler(mouseButtonEventHandler);
            myKeyEventHandler = new KeyEventHandler(keyEventHandler);

            // Install the handlers in the constructor.
            Mouse.AddMouseDownHandler(this, myMouseButtonHandler);
            Keyboard.AddKeyDownHandler(this, myKeyEventHandler);
        }

        private void mouseButtonEventHandler(object sender, MouseButtonEventArgs e)
        {
            if(CloseOnClickOrButton)
                close();
        }

        private void keyEventHandler(object sender, KeyEventArgs e)
        {
            if(CloseOnClickOrButton)
                close();
        }

        /// <summary>
        /// Unsubscribes before closing, so a later click does not reach this window's handlers
        /// again.
        /// </summary>
        private void close()
        {
            // This is necessary, because the click event is sent to all subscribed windows. Without unsubscribing, the new main window would close as well.
            Mouse.RemoveMouseDownHandler(this, new MouseButtonEventHandler(mouseButtonEventHandler));
            Keyboard.RemoveKeyDownHandler(this, myKeyEventHandler);

            this.Close();
        }


        /// <summary>
        /// This function determines if the the beta sign is displayed by evaluating the beta flag in the file version info
        /// </summary>
        /// <returns>Visible if this software is a beta version, Hidden if not</returns>
        public Visibility IsBetaVisible
        {
            get
            {
                // Reads the version resource of the entry executable, not of this assembly.
                FileVersionInfo exeDetails = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);

                int build = exeDetails.FileBuildPart;

                // An odd build number marks a beta, e.g. 3.1.17 shows BETA and 3.1.16 does not.
                if (build % 2 == 0)
                {
                    return Visibility.Hidden;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
            // The setter does nothing; it only makes the binding accept a two-way target.
            set
            {
            }
        }

        public Visibility IsDebugVisible
        {
            // Always Hidden, so the DEBUG label never shows; the debug hint appears only in
            // VersionString.
            get { return Visibility.Hidden; }
            set { }
        }

        /// <summary>
        /// This function generates a string that contains the software version number
        /// </summary>
        /// <returns>The software version string</returns>
        public string VersionString
        {
            get
            {
                FileVersionInfo exeDetails = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);

                int major;
                int minor;
                int build;

                major = exeDetails.FileMajorPart;
                minor = exeDetails.FileMinorPart;
                build = exeDetails.FileBuildPart;

                // For example, file version 2.4.17 gives "Version 2-4-17".
                string tmp = String.Format("Version {0}-{1}-{2}", major, minor, build);

                // IsDebug reflects the debug flag in the file version resource, not the build
                // configuration of this code.
                if(exeDetails.IsDebug)
                    tmp += " - debug";

                return tmp;
            }
        }
    }
}
