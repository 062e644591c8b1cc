using System.DirectoryServices;
using Obrotro.Fenvavel.DorraZo;

namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>
    /// Contains SPNs, DNS name and the SAM Account Name 
    /// of a computer object in the Active Directory
    /// </summary>
    public class ComputerAttributes
    {
        /// <summary>
        /// SPNs
        /// </summary>
        public string[] Spns;

        /// <summary>
        /// DNS Name
        /// </summary>
        public string Dns;

        /// <summary>
        /// SAM Account Name
        /// </summary>
        public string SamAccountName;
    }

}
