/*
 * Exposes user-experience policy values as typed read-only properties on a PolicySettingsBase
 * subclass, each tagged with a PolicySetting attribute giving phase, path, value name and default.
 * A process-wide instance is created once through the static Initialize methods and published in
 * Settings, while the public constructors build standalone instances for an explicit session or
 * for chosen locking and caching modes. Every instance that gets configured calls Init only after
 * its configuration fields are set. Properties fetch values with FindSetting, turning integer
 * flags into booleans and returning enum-valued settings as their enum types.
 */
using System;
using Obrotro.GroupPolicy.Accessors;
using System.IO;

namespace Obrotro.ICA
{
    /// <summary>
    /// Settings object for reading user experience policy settings.
    /// </summary>
    public class UXPoliciesAccessors : PolicySettingsBase
    {
        /// <summary>
        /// Null until Initialize runs; the private setter means only this class assigns it.
        /// </summary>
        public static UXPoliciesAccessors Settings { get; private set; }

        public static void Initialize()
        {
            Initialize( false );
        }

        public static void Initialize( bool preload )
        {
            // A second call throws rather than replacing the shared instance, so every caller
            // reading Settings keeps seeing the same object.
            if ( Settings != null ) throw new InvalidOperationException( "UXPoliciesAccessors.Initialize called repeatedly" );
            Settings = new UXPoliciesAccessors();
            // Caching is set before Init so that preload mode is already in effect when Init runs;
            // the private constructor does not call Init itself, which leaves room for this step.
            if ( preload ) Settings.Caching = CacheSetting.Preload;
            Settings.Init();
        }

        /// <summary>
        /// Constructor for an explicitly specified session.
        /// </summary>
        /// <param name="sessionId">
        /// Session whose policy settings are read.
        /// </param>
        public UXPoliciesAccessors( int sessionId )
        {
            // ExplicitSession is assigned before Init so initialization works against this session
            // rather than a default one.
            ExplicitSession = sessionId;
            Init();
        }

        public UXPoliciesAccessors( LockSetting locking, CacheSetting caching )
        {
            // Both modes are stored before Init, the same set-then-initialize order the static
            // path uses.
            Locking = locking;
            Caching = caching;
            Init();
        }

        private UXPoliciesAccessors() { }


        [PolicySetting( Phase = Phase.User, Path = "UXPolicies", Value = "AllowDesktopWallPaper", Default = true )]
        public bool AllowWallPaper { get { return FindSetting<int>( "AllowWallPaper" ) != 0; } }

        [PolicySetting( Phase = Phase.User, Path = "UXPolicies", Value = "AllowMenuAnimation", Default = true )]
        public bool AllowMenuAnimation { get { return FindSetting<int>( "AllowMenuAnimation" ) != 0; } }

        [PolicySetting( Phase = Phase.User, Path = "UXPolicies", Value = "ViewWindowContentsWhileDragging", Default = true )]
        public bool ViewWindowContentsWhileDragging { get { return FindSetting<int>( "ViewWindowContentsWhileDragging" ) != 0; } }

        [PolicySetting( Phase = Phase.User, Path = "Vd3d", Value = "Vd3dEnabled", Default = false )]
        public Boolean AeroRedirection { get { return FindSetting<int>( "AeroRedirection" ) != 0; } }

        /// <summary>
        /// The default High is the enum's second member, numeric value 1.
        /// </summary>
        [PolicySetting( Phase = Phase.User, Path = "Vd3d", Value = "GraphicsQuality", Default = GraphicsQualityEnum.High )]
        public GraphicsQualityEnum GraphicsQuality { get { return FindSetting<GraphicsQualityEnum>( "GraphicsQuality" ); } }

        [PolicySetting( Phase = Phase.User, Path = "UXPolicies", Value = "AllowServerFTA", Default = false )]
        public bool AllowServerFTA { get { return FindSetting<int>( "AllowServerFTA" ) != 0; } }

        [PolicySetting( Phase = Phase.User, Path = "UXPolicies", Value = "UseLocalTimeOfClient", Default = UseLocalTimeofClientEnum.useServerTimeZone )]
        public UseLocalTimeofClientEnum UseLocalTimeOfClient { get { return FindSetting<UseLocalTimeofClientEnum>( "UseLocalTimeOfClient" ); } }

        [PolicySetting( Phase = Phase.User, Path = "UXPolicies", Value = "AllowLocalTimeEstimation", Default = true )]
        public bool AllowLocalTimeEstimation { get { return FindSetting<int>( "AllowLocalTimeEstimation" ) != 0; } }

        [PolicySetting( Phase = Phase.User, Path = "UXPolicies", Value = "AllowSpecialFolderRedirection", Default = true )]
        public bool AllowSpecialFolderRedirection { get { return FindSetting<int>( "AllowSpecialFolderRedirection" ) != 0; } }

        [PolicySetting( Phase = Phase.User, Path = "UXPolicies", Value = "AllowLocationServices", Default = false )]
        public bool AllowLocationServices { get { return FindSetting<int>( "AllowLocationServices" ) != 0; } }

        [PolicySetting( Phase = Phase.User, Path = "UXPolicies", Value = "AllowAutoKeyboardPopUp", Default = false )]
        public bool AllowAutoKeyboardPopUp { get { return FindSetting<int>( "AllowAutoKeyboardPopUp" ) != 0; } }

        [PolicySetting( Phase = Phase.User, Path = "UXPolicies", Value = "AllowComboboxRemoting", Default = false )]
        public bool AllowComboboxRemoting { get { return FindSetting<int>( "AllowComboboxRemoting" ) != 0; } }

        [PolicySetting( Phase = Phase.User, Path = "UXPolicies", Value = "EnableMobileDesktop", Default = true )]
        public bool EnableMobileDesktop { get { return FindSetting<int>( "EnableMobileDesktop" ) != 0; } }

    }

    public enum GraphicsQualityEnum
    {
        /// <summary>
        /// Members take implicit values 0 to 3 in declared order, so reordering them changes which
        /// stored numbers map to which quality.
        /// </summary>
        Lossless, High, Medium, Low
    }

    public enum  UseLocalTimeofClientEnum
    {
        /// <summary>
        /// useServerTimeZone has value 0 and useClientTimeZone value 1; the former is the default
        /// named on UseLocalTimeOfClient.
        /// </summary>
        useServerTimeZone, useClientTimeZone
    }

}
