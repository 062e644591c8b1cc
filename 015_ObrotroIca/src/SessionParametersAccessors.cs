namespace Obrotro.Ica
{
    using Obrotro.GroupPolicy.Accessors;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Policy settings accessors for the Session Parameters category.
    /// </summary>
    public class SessionParametersAccessors : PolicySettingsBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SessionParametersAccessors"/> class.
        /// </summary>
        public SessionParametersAccessors()
        {
        }

        /// <summary>
        /// Initializes settings.
        /// </summary>
        public static void Initialize()
        {
            // The preload flag is ignored by this category, so this overload sets up exactly as
            // Initialize(true) would.
            Initialize(false);
        }

        /// <summary>
        /// Initializes accessors for policy settings.
        /// </summary>
        /// <param name="preload">Preload flag; not used by this category.</param>
        /// <exception cref="InvalidOperationException">Initialize() is called repeatedly.</exception>
        public static void Initialize(bool preload)
        {
            // A second call always throws here, so setup happens only once; Settings is never
            // cleared by this class, so no later call can succeed.
            if (Settings != null)
            {
                throw new InvalidOperationException("SessionParametersAccessors.Initialize called repeatedly");
            }

            // Settings is assigned before Init runs, so a throw from Init still leaves it set and
            // blocks any retry.
            Settings = new SessionParametersAccessors();
            Settings.Init();
        }

        /// <summary>
        /// Gets the AppNames setting.
        /// </summary>
        public IEnumerable<string> AppNames
        {
            get
            {
                // The value is looked up by the setting name "AppNames" on each read; it is not
                // cached.
                return this.FindSetting<IEnumerable<string>>("AppNames");
            }
        } // AppNames
    } // SessionParametersAccessors
} // Obrotro.Ica
