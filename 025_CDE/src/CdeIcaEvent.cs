using System;
using System.ComponentModel;
using Obrotro.Diagnostics;
using Obrotro.Diagnostics.Events.Library;

namespace CDE
{
/// <summary>
/// The module name and identifier tie this assembly's trace output to the tracing configuration;
/// changing either detaches existing trace settings from these events.
/// </summary>
[TracingModule("ICA_CDE_Events", "EAAA185A-9001-4d59-BD12-5A3412C8EA6F")]
[RunInstaller(true)]
public class CdeTraceModule : TraceModule
{
}

/// <summary>
/// The tracer is created once for the type and is shared by every caller.
/// </summary>
public static class CdeTracer
{
	/// <summary>
	/// This single shared Trace instance is used both by the enabled check and by every write in
	/// IcaEvent.
	/// </summary>
	public static Trace Cdf = new Trace(typeof(CdeTraceModule));
}

/// <summary>
/// Raise events defined within this class.
/// </summary>
[Obrotro.Diagnostics.Events.Library.CdeCodeGeneration]
public static class IcaEvent
{
    //Private reference to the tracing function for the raise event class.
    static TraceIsEnabled IsEnabled = Obrotro.Diagnostics.Events.Library.Tracing.GetIsEnabledDelegate(CdeTracer.Cdf);

    //If tracing is enabled call the tracing library to log tracing.
    private static void Trace(string trace)
    {
        // All events share this one category and severity, so they cannot be filtered apart by
        // level, only by their event name.
        CdeTracer.Cdf.LogTrace(Obrotro.Diagnostics.Trace.Category.Debug, Obrotro.Diagnostics.Trace.SeverityLevel.Info, trace);
    }

    /// <summary>
    /// The Int32 parameter is written with type name System.Int32; the type name in the record must
    /// match the parameter's real type.
    /// </summary>
    public static void CdeTw2QandTInitializedEvent(Int32 fQandTEnabled)
    {
        // The empty catch means tracing can never throw into the display code that raised the
        // event; any failure in timing, formatting or writing drops only this one record.
        try
        {
            //Get the high resolution time stamp and UTC time stamp.
            var hrt = HighResolutionTime.Now;
            // Both timestamps are taken before the enabled check so the event records when it was
            // raised, not when formatting finished; moving them below the check would shift the
            // recorded time by the cost of the check.
            var utc = DateTime.UtcNow.Ticks;

            //If event is enabled, log information.
            if (IsEnabled == null || IsEnabled(1, 0) == true)
            {
                // Every event in this class writes the same version string; a change to one
                // event's fields should keep this value in step with the other methods.
                string version = "1.1.0.0";

                // The three arrays are matched by index: names, type names and values must keep
                // the same length and order, or the record will pair a value with the wrong name
                // or type.
                var eventXml = Tracing.ToXml(version, utc, hrt, null, "IcaEventDefinitions.IIcaEvent.CdeTw2QandTInitializedEvent", new string[] { "fQandTEnabled" },
                        new string[] { "System.Int32" }, new string[] { fQandTEnabled.ToString(System.Globalization.CultureInfo.InvariantCulture)});
                // Trace is passed as a delegate, so the record is written at Debug category and
                // Info severity, as set in the Trace method.
                Tracing.TraceXmlBlob(Trace, eventXml);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Takes a uint, so its record uses System.UInt32; keep the type name in step if the parameter
    /// type changes.
    /// </summary>
    public static void CdeTw2UseHashHandlesInitializedEvent(uint fUseHashHandles)
    {
        try
        {
            //Get the high resolution time stamp and UTC time stamp.
            var hrt = HighResolutionTime.Now;
            var utc = DateTime.UtcNow.Ticks;

            //If event is enabled, log information.
            if (IsEnabled == null || IsEnabled(1, 0) == true)
            {
                string version = "1.1.0.0";

                var eventXml = Tracing.ToXml(version, utc, hrt, null, "IcaEventDefinitions.IIcaEvent.CdeTw2UseHashHandlesInitializedEvent", new string[] { "fUseHashHandles" },
                        new string[] { "System.UInt32" }, new string[] { fUseHashHandles.ToString(System.Globalization.CultureInfo.InvariantCulture)});
                Tracing.TraceXmlBlob(Trace, eventXml);
            }
        }
        catch (Exception)
        {
        }
    }

    public static void CdeTw2MaxLVBMemInitializedEvent(uint uMaxLVBMem)
    {
        try
        {
            //Get the high resolution time stamp and UTC time stamp.
            var hrt = HighResolutionTime.Now;
            var utc = DateTime.UtcNow.Ticks;

            //If event is enabled, log information.
            if (IsEnabled == null || IsEnabled(1, 0) == true)
            {
                string version = "1.1.0.0";

                var eventXml = Tracing.ToXml(version, utc, hrt, null, "IcaEventDefinitions.IIcaEvent.CdeTw2MaxLVBMemInitializedEvent", new string[] { "uMaxLVBMem" },
                        new string[] { "System.UInt32" }, new string[] { uMaxLVBMem.ToString(System.Globalization.CultureInfo.InvariantCulture)});
                Tracing.TraceXmlBlob(Trace, eventXml);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Logs the frame-rate value read from the registry, a separate event from the initialized
    /// value logged below.
    /// </summary>
    public static void CdeTw2MaxFramesPerSecondRegistryEvent(uint uMaxFramesPerSecond)
    {
        try
        {
            //Get the high resolution time stamp and UTC time stamp.
            var hrt = HighResolutionTime.Now;
            var utc = DateTime.UtcNow.Ticks;

            //If event is enabled, log information.
            if (IsEnabled == null || IsEnabled(1, 0) == true)
            {
                string version = "1.1.0.0";

                var eventXml = Tracing.ToXml(version, utc, hrt, null, "IcaEventDefinitions.IIcaEvent.CdeTw2MaxFramesPerSecondRegistryEvent", new string[] { "uMaxFramesPerSecond" },
                        new string[] { "System.UInt32" }, new string[] { uMaxFramesPerSecond.ToString(System.Globalization.CultureInfo.InvariantCulture)});
                Tracing.TraceXmlBlob(Trace, eventXml);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Logs the frame-rate value after initialization, which may differ from the registry value
    /// logged above.
    /// </summary>
    public static void CdeTw2MaxFramesPerSecondInitializedEvent(uint ulMaxFramesPerSecond)
    {
        try
        {
            //Get the high resolution time stamp and UTC time stamp.
            var hrt = HighResolutionTime.Now;
            var utc = DateTime.UtcNow.Ticks;

            //If event is enabled, log information.
            if (IsEnabled == null || IsEnabled(1, 0) == true)
            {
                string version = "1.1.0.0";

                var eventXml = Tracing.ToXml(version, utc, hrt, null, "IcaEventDefinitions.IIcaEvent.CdeTw2MaxFramesPerSecondInitializedEvent", new string[] { "ulMaxFramesPerSecond" },
                        new string[] { "System.UInt32" }, new string[] { ulMaxFramesPerSecond.ToString(System.Globalization.CultureInfo.InvariantCulture)});
                Tracing.TraceXmlBlob(Trace, eventXml);
            }
        }
        catch (Exception)
        {
        }
    }

    public static void CdeTw2JpegInitializedEvent(uint fJpegInitialized)
    {
        try
        {
            //Get the high resolution time stamp and UTC time stamp.
            var hrt = HighResolutionTime.Now;
            var utc = DateTime.UtcNow.Ticks;

            //If event is enabled, log information.
            if (IsEnabled == null || IsEnabled(1, 0) == true)
            {
                string version = "1.1.0.0";

                var eventXml = Tracing.ToXml(version, utc, hrt, null, "IcaEventDefinitions.IIcaEvent.CdeTw2JpegInitializedEvent", new string[] { "fJpegInitialized" },
                        new string[] { "System.UInt32" }, new string[] { fJpegInitialized.ToString(System.Globalization.CultureInfo.InvariantCulture)});
                Tracing.TraceXmlBlob(Trace, eventXml);
            }
        }
        catch (Exception)
        {
        }
    }

    public static void CdeTw2AdaptiveDisplayEvent(uint bAdaptiveDisplay)
    {
        try
        {
            //Get the high resolution time stamp and UTC time stamp.
            var hrt = HighResolutionTime.Now;
            var utc = DateTime.UtcNow.Ticks;

            //If event is enabled, log information.
            if (IsEnabled == null || IsEnabled(1, 0) == true)
            {
                string version = "1.1.0.0";

                var eventXml = Tracing.ToXml(version, utc, hrt, null, "IcaEventDefinitions.IIcaEvent.CdeTw2AdaptiveDisplayEvent", new string[] { "bAdaptiveDisplay" },
                        new string[] { "System.UInt32" }, new string[] { bAdaptiveDisplay.ToString(System.Globalization.CultureInfo.InvariantCulture)});
                Tracing.TraceXmlBlob(Trace, eventXml);
            }
        }
        catch (Exception)
        {
        }
    }

    public static void CdeTw2ADTargetFPSEvent(uint uTargetFPS)
    {
        try
        {
            //Get the high resolution time stamp and UTC time stamp.
            var hrt = HighResolutionTime.Now;
            var utc = DateTime.UtcNow.Ticks;

            //If event is enabled, log information.
            if (IsEnabled == null || IsEnabled(1, 0) == true)
            {
                string version = "1.1.0.0";

                var eventXml = Tracing.ToXml(version, utc, hrt, null, "IcaEventDefinitions.IIcaEvent.CdeTw2ADTargetFPSEvent", new string[] { "uTargetFPS" },
                        new string[] { "System.UInt32" }, new string[] { uTargetFPS.ToString(System.Globalization.CultureInfo.InvariantCulture)});
                Tracing.TraceXmlBlob(Trace, eventXml);
            }
        }
        catch (Exception)
        {
        }
    }

    public static void CdeTw2ADMinJpegQualityEvent(uint uMinJpegQuality)
    {
        try
        {
            //Get the high resolution time stamp and UTC time stamp.
            var hrt = HighResolutionTime.Now;
            var utc = DateTime.UtcNow.Ticks;

            //If event is enabled, log information.
            if (IsEnabled == null || IsEnabled(1, 0) == true)
            {
                string version = "1.1.0.0";

                var eventXml = Tracing.ToXml(version, utc, hrt, null, "IcaEventDefinitions.IIcaEvent.CdeTw2ADMinJpegQualityEvent", new string[] { "uMinJpegQuality" },
                        new string[] { "System.UInt32" }, new string[] { uMinJpegQuality.ToString(System.Globalization.CultureInfo.InvariantCulture)});
                Tracing.TraceXmlBlob(Trace, eventXml);
            }
        }
        catch (Exception)
        {
        }
    }

    public static void CdeTw2ADDrawTransientEvent(uint left, uint right, uint top, uint bottom)
    {
        try
        {
            //Get the high resolution time stamp and UTC time stamp.
            var hrt = HighResolutionTime.Now;
            var utc = DateTime.UtcNow.Ticks;

            //If event is enabled, log information.
            if (IsEnabled == null || IsEnabled(1, 0) == true)
            {
                string version = "1.1.0.0";

                // Four values go into one record in the order left, right, top, bottom, which is
                // not the usual left, top, right, bottom order; readers of the record should go by
                // the field names.
                var eventXml = Tracing.ToXml(version, utc, hrt, null, "IcaEventDefinitions.IIcaEvent.CdeTw2ADDrawTransientEvent", new string[] { "left", "right", "top", "bottom" },
                        new string[] { "System.UInt32", "System.UInt32", "System.UInt32", "System.UInt32" }, new string[] { left.ToString(System.Globalization.CultureInfo.InvariantCulture),
                             right.ToString(System.Globalization.CultureInfo.InvariantCulture),  top.ToString(System.Globalization.CultureInfo.InvariantCulture),  bottom.ToString(System.Globalization.CultureInfo.InvariantCulture)});
                Tracing.TraceXmlBlob(Trace, eventXml);
            }
        }
        catch (Exception)
        {
        }
    }

    public static void CdeTw2GradientFillEnabledEvent(uint enabled)
    {
        try
        {
            //Get the high resolution time stamp and UTC time stamp.
            var hrt = HighResolutionTime.Now;
            var utc = DateTime.UtcNow.Ticks;

            //If event is enabled, log information.
            if (IsEnabled == null || IsEnabled(1, 0) == true)
            {
                string version = "1.1.0.0";

                var eventXml = Tracing.ToXml(version, utc, hrt, null, "IcaEventDefinitions.IIcaEvent.CdeTw2GradientFillEnabledEvent", new string[] { "enabled" },
                        new string[] { "System.UInt32" }, new string[] { enabled.ToString(System.Globalization.CultureInfo.InvariantCulture)});
                Tracing.TraceXmlBlob(Trace, eventXml);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Follows the same pattern as the other events with a signed parameter; negative values are
    /// written with a leading minus sign.
    /// </summary>
    public static void CdeIcaSampleEvent(Int32 iParam)
    {
        try
        {
            //Get the high resolution time stamp and UTC time stamp.
            var hrt = HighResolutionTime.Now;
            var utc = DateTime.UtcNow.Ticks;

            //If event is enabled, log information.
            if (IsEnabled == null || IsEnabled(1, 0) == true)
            {
                string version = "1.1.0.0";

                var eventXml = Tracing.ToXml(version, utc, hrt, null, "IcaEventDefinitions.IIcaEvent.CdeIcaSampleEvent", new string[] { "iParam" },
                        new string[] { "System.Int32" }, new string[] { iParam.ToString(System.Globalization.CultureInfo.InvariantCulture)});
                Tracing.TraceXmlBlob(Trace, eventXml);
            }
        }
        catch (Exception)
        {
        }
    }
}
}
