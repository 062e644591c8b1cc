namespace Obrotro.VDA.WelcomeScreen
{
    using System;
    using Microsoft.Win32;
    using Obrotro.VDA.WelcomeScreen.Properties;

    class OptOutVersion
    {
        public OStype ost { get; private set; }

        public OptOutVersion() { ost = OStype.Windows; }

        public Version OptOut
        {
            get
            {
                switch (ost)
                {
                    case OStype.Windows:
                        // new Version throws if the stored string does not parse as a version, for
                        // example an empty value.
                        return new Version(Program.GetUserString("WinOptOut", "1.0.0.0"));
                    case OStype.Mac:
                        return new Version(Program.GetUserString("MacOptOut", "1.0.0.0"));
                    case OStype.NoneOftheAbove:
                        return new Version(Program.GetUserString("OptOut", "1.0.0.0"));
                    default:
                        throw new Exception("Error in Prop Get OptOut");
                }
            }
            set
            {
                switch (ost)
                {
                    case OStype.Windows:
                        Program.SetUserString("WinOptOut", value.ToString());
                        break;
                    case OStype.Mac:
                        Program.SetUserString("MacOptOut", value.ToString());
                        break;
                    case OStype.NoneOftheAbove:
                        Program.SetUserString("OptOut", value.ToString());
                        break;
                    // An unrecognized ost is silently ignored on write, while the getter throws
                    // for the same case.
                    default:
                        break;
                }

            }

        }
    }


}
