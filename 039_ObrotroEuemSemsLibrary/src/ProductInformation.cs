/*
 * Works out which product this machine runs and keeps it in a static field that callers read
 * through Product. Until Initialize runs, Product stays Unknown, the zero default.
 */
using System;
using Microsoft.Win32;

namespace Obrotro.Euem.Sems.Library
{
    public enum ProductType { Unknown = 0, XenApp = 1, XenDesktop = 2, Netscaler = 3 };
    
    public class ProductInformation
    {
        private const string porticaKey = @"Software\Obrotro\PortICA";

        private static ProductType product;

        /// <summary> Gets the type of the current product. </summary>
        public static ProductType Product
        {
            get { return ProductInformation.product; }
            internal set { ProductInformation.product = value; }
        }
        
        internal static void Initialize(ISemsExternalRegistryAccess extRegistry)
        {
            RegistryKey porticaRegistryKey = null;
            // An exception while opening counts the same as a missing key, so the product falls
            // back to XenApp.
            try
            {
                porticaRegistryKey = extRegistry.OpenHklmRegistry(porticaKey);
            }
            catch (Exception)
            {
            }

            // An existing key means XenDesktop, and the key is only probed, then closed.
            if (porticaRegistryKey != null)
            {
                product = ProductType.XenDesktop;
                porticaRegistryKey.Close();
            }
            else
            {
                product = ProductType.XenApp;
            }
        }
    }
}
