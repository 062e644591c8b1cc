/*
 * Collects the settings the welcome screen needs in one object: a testing flag read from the
 * per-user registry when it is constructed, an opt-out version holder, and an admin lockout flag
 * read again from the policy key on every access.
 */
namespace Obrotro.VDA.WelcomeScreen
{
    using System;
    using Obrotro.VDA.WelcomeScreen.Properties;

    class DataStore
    {
        public bool IsTesting { get; set; }

                
        static private bool GetUserBool(string str, bool init)
        {
            object o = UserConfigData.GetValue("IsTest", false);
            return Convert.ToBoolean(o);
        }

        public DataStore()
        {
            IsTesting = GetUserBool("IsTest",false);           
            Vers = new OptOutVersion();
        }

        public void Update()
        {
            Settings.Default.Save();
        }

        public OptOutVersion Vers { get; set; }

        public bool AdminLockout
        {
            get
            {
                // A missing policy key or value gives false, so the screen is not locked out by
                // default; a DWORD counts as true when nonzero.
                object o = PolicyConfigData.GetValue("DisableSplashScreen", false);
                return Convert.ToBoolean(o);
            }
        }

    }

}
