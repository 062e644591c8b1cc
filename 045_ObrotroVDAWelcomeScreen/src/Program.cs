/*
 * Program entry point for the welcome screen. Main holds a named mutex so only one instance
 * proceeds, and it shows the screen only in a PICA session, on a detected VM, with Internet
 * Explorer 7 or later. Display sets the UI culture from the client locale, stops if policy
 * disables the screen, builds the URL with a lang parameter, and skips the screen when the stored
 * opt-out version is at least the current client version, unless testing is on. After the form's
 * message loop ends, an opt-out records the current client version.
 */
using System;
using System.Windows.Forms;
using System.Text;
using System.Threading;

using System.Diagnostics;

using Microsoft.Win32;
using System.Drawing;
using System.Globalization;
using System.IO;


namespace Obrotro.VDA.WelcomeScreen
{
    static class Program
    {
        /// <summary>
        /// Any nonzero value ends the message loop at the next idle event, through
        /// Application_Idle.
        /// </summary>
        public static int curError = 0;

        static bool IsIEVersionUptodate()
        {
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(
                      @"Software\Microsoft\Internet Explorer",
                       RegistryKeyPermissionCheck.ReadSubTree);

            if (rk == null)
            {
                Trace.WriteLine("IE not installed");
                return false;
            }

            object o = rk.GetValue("Version");

            if (o == null)
            {
                Trace.WriteLine("Very old version");
                return false;
            }

            // For example, a stored "11.0" compares as at least 7.0 and passes; an unparseable
            // string throws here, and Main traces it.
            Version x = new Version(o.ToString());
            Version y = new Version(7, 0);

            return x >= y;
        }

        public static Version GetCurrentClientVersion()
        {
            // This fallback is returned when the PICA lookup fails, throws or returns a nonzero
            // code, so the opt-out comparison always has a value.
            Version c = new Version(1,0,1,0);
            try
            {
                using(PICAMethods pica = new PICAMethods())
                {
                    StringBuilder str = new StringBuilder(256);
                    string p = "/Client/Version";
                    // A zero result means success; the buffer holds up to 256 characters.
                    uint res = pica.GetString(p, str, 256);
                    if (res == 0)
                        {
                        c = new Version(str.ToString());
                        }
                }
            }
            catch
                {
                 // Maybe the PICA value does not exist anymore!!!! Assume dummy value
                }
           return c;
        }

        public static int GetLocale()
        {
            using(PICAMethods pica= new PICAMethods())
              {
                int loc = 0;
                string p = "/Client/InputLocale";
                uint resId = pica.GetNumber(p, out loc);

                // A zero locale counts as unset even when the call succeeds, so the current UI
                // culture's LCID is used instead.
                if (resId == 0 && loc != 0)
                    {
                    Trace.WriteLine(string.Format("Locale={0}", loc));
                    }
                else
                     {
                      loc = CultureInfo.CurrentUICulture.LCID;
                      Trace.WriteLine(string.Format("Locale={0} (Server Default)", loc));
                     }
                return loc;
               }
        }

        /// <summary>
        /// Splits at the first comma, so "800,600" gives width 800 and height 600; "1,2,3" or
        /// non-numeric parts make int.Parse throw.
        /// </summary>
        public static Size ParseSize(string str)
        {
            int i = str.IndexOf(',');

            if (i != -1)
            {
                string w = str.Substring(0, i);
                string h = str.Substring(i + 1);

                int x = int.Parse(w);
                int y = int.Parse(h);

                return new Size(x,y);

            }

            throw new InvalidDataException("Size string needs a comma");

        }

        /// <summary>
        /// Any registry failure is rethrown as a generic "Registry Error" exception.
        /// </summary>
        public static void SetUserInt(string str, int k)
        {
            try
            {
                UserConfigData.SetValue(str, k);
            }
            catch
            {
                throw new Exception("Registry Error");
            }
        }

        public static void SetUserString(string str, string val)
        {
            try
            {
                UserConfigData.SetValue(str, val);
            }
            catch
            {
                throw new Exception("Registry Error");
            }
        }

        public static string GetURL(OStype ost)
        {
            // The policy value wins; the machine key is read only when policy has no URL.
            object o = PolicyConfigData.GetValue("URL", null);

            if (o == null)
                {
                o = MachineConfigData.GetValue("URL", null);
                }

            if (o == null)
            {
                throw new Exception("No URL in Policy");
            }

            Trace.WriteLine(string.Format("URL='{0}'", o));

            StringBuilder strB;

            // This is the two-letter code, for example fr for fr-FR; below it is replaced by the
            // full name only for zh-CN and zh-TW.
            string cultureName = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;

            string full_cultureName = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;

            // If culture name is not zh-CN or zh-TW, the culture name remains zh
            if ((string.Compare(full_cultureName, "zh-CN", StringComparison.OrdinalIgnoreCase) == 0) ||
                (string.Compare(full_cultureName, "zh-TW", StringComparison.OrdinalIgnoreCase) == 0))
                {
                 cultureName = full_cultureName;
                }

            Trace.WriteLine(string.Format("cultureName={0}, lang={1}", full_cultureName, cultureName));

            strB = new StringBuilder(o.ToString(), 500);
            // A URL that already has a query gets &, so page?a=1 becomes page?a=1&lang=fr, while
            // page becomes page?lang=fr.
            int i = strB.ToString().IndexOf('?');
            if (i == -1)
                strB.Append('?');
            else
                strB.Append('&');

            strB.Append("lang=");
            strB.Append(cultureName);

            return strB.ToString();

        }


        public static int GetOpacity()
        {
            // Stays 95 when the machine value is absent or cannot be converted to int.
            int k=95; // This is a percent value or 0.95
            try
            {
                object o = MachineConfigData.GetValue("Opacity", k);
                k = Convert.ToInt32(o);
            }
            catch
            {}
            return k;
        }
        
        public static string GetUserString(string name, string defaultValue)
        {
                object o = UserConfigData.GetValue(name, defaultValue);
                return o.ToString();
        }

        /// <summary> STA thread method
        /// </summary>

        [STAThread]
        static void Main()
        {
            bool createdNew;

            // createdNew is false when another process already holds this mutex, so the second
            // instance falls through and exits without showing anything.
            Mutex m = new Mutex(true, "Obrotro.VDA.PortICA.Welcome", out createdNew);

            try
            {
                // The checks short-circuit in order, so the IE and VM checks run only for the
                // first instance in a PICA session.
                if ( createdNew && PICAMethods.IsPICASession() &&
                   IsIEVersionUptodate() && VDIProvider.IsVM())
                {
                    // Launch Splash ScreenUI only if session is PICA Session and IsIEVersionUpToDate
                    // and the VM Type detected is Obrotro Provisioning Services (PVS)/ Xen VM/ VMWare VM/ HyperV VM
                    Display();
                }
            }
            catch (Exception e)
            {
                // Exceptions from the checks or from Display are only traced, and the process then
                // ends normally.
                Trace.WriteLine(string.Format("{0}:{1}",
                      Application.ProductName, e.Message));
            }

            m.Close();
        }

        static void Display() 
        {
            int loc = Program.GetLocale();

            // Must be set before GetURL, which reads the current UI culture for the lang
            // parameter.
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(loc);

           DataStore DS= new DataStore();

            // The lockout is checked before the URL lookup, so a disabled screen never reaches
            // GetURL's missing-URL exception.
            if (DS.AdminLockout)
            {
               return;
            }

            ScreenData SD ;
            SD= new ScreenData();

            bool test = DS.IsTesting;
               
            SD.URL = GetURL(DS.Vers.ost);

            Version vs = DS.Vers.OptOut;
            if (!test && vs >= GetCurrentClientVersion())
            {
                Trace.WriteLine(
                    string.Format("{0}:{1}", vs, GetCurrentClientVersion()));
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
          
            SplashScreen f= new SplashScreen(SD);

            // A failed form construction aborts with an exception that Main traces.
            if (!f.AllGood)
            {
                throw new Exception("Error in creating form");
            }

            f.FormClosed += new FormClosedEventHandler(form_FormClosed);
            // Application.Run with no form keeps running until Application.Exit is called, which
            // these handlers do on form close or on a nonzero curError.
            Application.Idle += new EventHandler(Application_Idle);
            f.Show();
           
            Application.Run();
            
            // Read after the loop returns, so the choice made on the form is stored once, as the
            // current client version.
            if (f.OptOut)
            {
                DS.Vers.OptOut = GetCurrentClientVersion();
                DS.Update();
            }
        }


        static void Application_Idle(object sender, EventArgs e)
        {
            if (Program.curError != 0)
                Application.Exit();
        }

        static void form_FormClosed(object sender, FormClosedEventArgs e)
        {
            Application.Exit();
        }
    }
}
