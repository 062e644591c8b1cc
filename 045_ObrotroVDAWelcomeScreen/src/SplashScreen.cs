namespace Obrotro.VDA.WelcomeScreen
{
    using System;
    using System.Diagnostics;
    using System.Windows.Forms;

    /// <summary>
    /// The welcome window: shows the page of ScreenData.URL with an opt-out check box.
    /// AllGood tells whether the page could be opened; OptOut whether the user ticked the box.
    /// </summary>
    partial class SplashScreen : Form
    {
        public bool AllGood { get; private set; }

        public bool OptOut
        {
            get { return checkBoxOptOut.Checked; }
        }

        public SplashScreen(ScreenData sd)
        {
            InitializeComponent();

            Opacity = Program.GetOpacity() / 100.0;

            try
            {
                webBrowser.Navigate(sd.URL);
                AllGood = true;
            }
            catch (Exception e)
            {
                Trace.WriteLine(string.Format("Navigate '{0}': {1}", sd.URL, e.Message));
            }
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
