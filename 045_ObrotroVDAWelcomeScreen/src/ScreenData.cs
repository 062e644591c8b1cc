namespace Obrotro.VDA.WelcomeScreen
{
    /// <summary>
    /// What the welcome screen shows: the page URL, with the lang parameter already added.
    /// </summary>
    class ScreenData
    {
        public string URL { get; set; }
    }
}
