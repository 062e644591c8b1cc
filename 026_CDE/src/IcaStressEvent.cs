/*
 * Emits one trace record per call for a fixed set of named session, connection, display, logon,
 * license and shell events. Each public method reads two timestamps, asks the shared IsEnabled
 * delegate whether to trace, and builds a blob with Tracing.ToXml from the event name and parallel
 * arrays of field names, type names and values. It then hands that blob to Tracing.TraceXmlBlob
 * with this class's Trace method as the sink. The only shared state is the IsEnabled delegate, set
 * when the class's static fields are initialized. The methods need no call order, and each
 * swallows any exception so tracing never disturbs its caller.
 */
using System;
using static Obrotro.Diagnostics.Trace;
using Obrotro.Diagnostics.Events;
using Obrotro.Diagnostics.Events.Library;
using System.Globalization;

namespace CDE
{
    [CdeCodeGeneration]
    public static class IcaStressEvent
    {
        /// <summary>
        /// Enabled check shared by every event method, fetched from Tracing.GetIsEnabledDelegate
        /// for the CdeStress.Cdf source during static initialization. Each method treats a null
        /// delegate as enabled. Otherwise it calls the delegate with (1, 0), and a false result
        /// skips building the blob.
        /// </summary>
        static TraceIsEnabled IsEnabled = Tracing.GetIsEnabledDelegate(CdeStress.Cdf);

        /// <summary>
        /// Sink passed to Tracing.TraceXmlBlob by every event method. It forwards each string to
        /// CdeStress.Cdf.LogTrace under category CpcCde at Info severity, so every event from this
        /// class shares one category and severity. Inside this class the simple name Trace binds to
        /// this method rather than to the statically imported Obrotro.Diagnostics.Trace members,
        /// because members of the enclosing type are found first.
        /// </summary>
        static void Trace(string trace)
        {
            CdeStress.Cdf.LogTrace(Category.CpcCde, SeverityLevel.Info, trace);
        }

        /// <summary>
        /// Traces the RdpConnect event with the session id as its only field. The method returns
        /// nothing and reports no failure, so callers cannot tell whether a record was written.
        /// </summary>
        public static void RdpConnect(uint iSessionId)
        {
            // Everything that can throw, including the enabled check, ToXml and the sink, sits
            // inside this try, and the empty catch discards any exception. A broken trace pipeline
            // therefore never propagates into the code being traced.
            try
            {
                // Both timestamps are read before the enabled check, so they are taken even when
                // tracing is off. The HighResolutionTime.Now value and the wall-clock value are
                // passed side by side, so the record carries both.
                var localTicks_2 = HighResolutionTime.Now;
                // UTC ticks count 100-nanosecond intervals from DateTime.MinValue, so this value
                // does not shift with the local time zone or daylight saving.
                var globalTicks_3 = DateTime.UtcNow.Ticks;
                // The blob is built when the delegate is missing or returns true; otherwise blob_1
                // stays null. ToXml gets three parallel arrays matched by index: field names, CLR
                // type names and invariant-culture text values. For iSessionId 7 these are
                // {"iSessionId"}, {"System.UInt32"}, {"7"}, and the largest id, 4294967295, is
                // written as "4294967295" with no separators.
                var blob_1 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_3, localTicks_2, null, "IcaEventDefinitions.IIcaStressEvent.RdpConnect", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                // A null blob means tracing was disabled, so nothing reaches the sink. Otherwise
                // TraceXmlBlob receives the blob together with this class's Trace method to write
                // it through.
                if (blob_1 != null)
                    Tracing.TraceXmlBlob(Trace, blob_1);
            }
            catch (Exception ex_4)
            {
            }
        }

        /// <summary>
        /// Same pattern as RdpConnect but under the RdpDisconnect event name. The session id is the
        /// only field, and the two methods share no state beyond the IsEnabled delegate.
        /// </summary>
        public static void RdpDisconnect(uint iSessionId)
        {
            try
            {
                var localTicks_6 = HighResolutionTime.Now;
                var globalTicks_7 = DateTime.UtcNow.Ticks;
                // The null test comes first and || short-circuits, so IsEnabled(1, 0) is only
                // invoked when the field holds a delegate.
                var blob_5 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_7, localTicks_6, null, "IcaEventDefinitions.IIcaStressEvent.RdpDisconnect", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_5 != null)
                    Tracing.TraceXmlBlob(Trace, blob_5);
            }
            catch (Exception ex_8)
            {
            }
        }

        /// <summary>
        /// StartListening takes a signed int rather than a session id, so its type name in the
        /// record is System.Int32.
        /// </summary>
        public static void StartListening(int iParam)
        {
            try
            {
                var localTicks_10 = HighResolutionTime.Now;
                var globalTicks_11 = DateTime.UtcNow.Ticks;
                // Invariant culture keeps the sign fixed: iParam -12 becomes "-12" whatever
                // negative sign the machine's current culture uses.
                var blob_9 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_11, localTicks_10, null, "IcaEventDefinitions.IIcaStressEvent.StartListening", new[] { "iParam" }, new[] { "System.Int32" }, new[] { iParam.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_9 != null)
                    Tracing.TraceXmlBlob(Trace, blob_9);
            }
            catch (Exception ex_12)
            {
            }
        }

        /// <summary>
        /// StartListeningComplete records the same single Int32 field as StartListening. The two
        /// records differ only in event name, value and timestamps.
        /// </summary>
        public static void StartListeningComplete(int iParam)
        {
            try
            {
                var localTicks_14 = HighResolutionTime.Now;
                var globalTicks_15 = DateTime.UtcNow.Ticks;
                var blob_13 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_15, localTicks_14, null, "IcaEventDefinitions.IIcaStressEvent.StartListeningComplete", new[] { "iParam" }, new[] { "System.Int32" }, new[] { iParam.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_13 != null)
                    Tracing.TraceXmlBlob(Trace, blob_13);
            }
            catch (Exception ex_16)
            {
            }
        }

        /// <summary>
        /// StopListening mirrors StartListening with one Int32 field named iParam. Any value is
        /// accepted, including zero and int.MinValue, which is written as "-2147483648".
        /// </summary>
        public static void StopListening(int iParam)
        {
            try
            {
                var localTicks_18 = HighResolutionTime.Now;
                var globalTicks_19 = DateTime.UtcNow.Ticks;
                var blob_17 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_19, localTicks_18, null, "IcaEventDefinitions.IIcaStressEvent.StopListening", new[] { "iParam" }, new[] { "System.Int32" }, new[] { iParam.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_17 != null)
                    Tracing.TraceXmlBlob(Trace, blob_17);
            }
            catch (Exception ex_20)
            {
            }
        }

        /// <summary>
        /// StopListeningComplete records the same Int32 field as StopListening under its own event
        /// name.
        /// </summary>
        public static void StopListeningComplete(int iParam)
        {
            try
            {
                var localTicks_22 = HighResolutionTime.Now;
                var globalTicks_23 = DateTime.UtcNow.Ticks;
                // The argument lists match StopListening's, so the event name literal is the only
                // part of this call that differs.
                var blob_21 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_23, localTicks_22, null, "IcaEventDefinitions.IIcaStressEvent.StopListeningComplete", new[] { "iParam" }, new[] { "System.Int32" }, new[] { iParam.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_21 != null)
                    Tracing.TraceXmlBlob(Trace, blob_21);
            }
            catch (Exception ex_24)
            {
            }
        }

        /// <summary>
        /// IcaConnect returns to the UInt32 session-id shape. A value of 0 is traced as "0", with
        /// no check that the id is nonzero or valid.
        /// </summary>
        public static void IcaConnect(uint iSessionId)
        {
            try
            {
                var localTicks_26 = HighResolutionTime.Now;
                var globalTicks_27 = DateTime.UtcNow.Ticks;
                var blob_25 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_27, localTicks_26, null, "IcaEventDefinitions.IIcaStressEvent.IcaConnect", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_25 != null)
                    Tracing.TraceXmlBlob(Trace, blob_25);
            }
            catch (Exception ex_28)
            {
            }
        }

        /// <summary>
        /// IcaConnectComplete traces the same session-id field as IcaConnect. Nothing here checks
        /// that IcaConnect was called first, so the records can appear in any order or alone.
        /// </summary>
        public static void IcaConnectComplete(uint iSessionId)
        {
            try
            {
                var localTicks_30 = HighResolutionTime.Now;
                var globalTicks_31 = DateTime.UtcNow.Ticks;
                var blob_29 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_31, localTicks_30, null, "IcaEventDefinitions.IIcaStressEvent.IcaConnectComplete", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_29 != null)
                    Tracing.TraceXmlBlob(Trace, blob_29);
            }
            catch (Exception ex_32)
            {
            }
        }

        /// <summary>
        /// IcaDisconnect records only the session id and captures or looks up no other connection
        /// state.
        /// </summary>
        public static void IcaDisconnect(uint iSessionId)
        {
            try
            {
                var localTicks_34 = HighResolutionTime.Now;
                var globalTicks_35 = DateTime.UtcNow.Ticks;
                var blob_33 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_35, localTicks_34, null, "IcaEventDefinitions.IIcaStressEvent.IcaDisconnect", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_33 != null)
                    Tracing.TraceXmlBlob(Trace, blob_33);
            }
            catch (Exception ex_36)
            {
            }
        }

        /// <summary>
        /// RequestLockWorkstation traces the session id under its own event name and has no effect
        /// beyond that record.
        /// </summary>
        public static void RequestLockWorkstation(uint iSessionId)
        {
            try
            {
                var localTicks_38 = HighResolutionTime.Now;
                var globalTicks_39 = DateTime.UtcNow.Ticks;
                var blob_37 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_39, localTicks_38, null, "IcaEventDefinitions.IIcaStressEvent.RequestLockWorkstation", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_37 != null)
                    Tracing.TraceXmlBlob(Trace, blob_37);
            }
            catch (Exception ex_40)
            {
            }
        }

        /// <summary>
        /// WorkstationLock and WorkstationUnlock build identical argument arrays and differ only in
        /// the event name literal.
        /// </summary>
        public static void WorkstationLock(uint iSessionId)
        {
            try
            {
                var localTicks_42 = HighResolutionTime.Now;
                var globalTicks_43 = DateTime.UtcNow.Ticks;
                var blob_41 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_43, localTicks_42, null, "IcaEventDefinitions.IIcaStressEvent.WorkstationLock", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_41 != null)
                    Tracing.TraceXmlBlob(Trace, blob_41);
            }
            catch (Exception ex_44)
            {
            }
        }

        /// <summary>
        /// WorkstationUnlock has the same single UInt32 field. When tracing is disabled, both
        /// timestamps are still read and then discarded.
        /// </summary>
        public static void WorkstationUnlock(uint iSessionId)
        {
            try
            {
                var localTicks_46 = HighResolutionTime.Now;
                var globalTicks_47 = DateTime.UtcNow.Ticks;
                var blob_45 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_47, localTicks_46, null, "IcaEventDefinitions.IIcaStressEvent.WorkstationUnlock", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_45 != null)
                    Tracing.TraceXmlBlob(Trace, blob_45);
            }
            catch (Exception ex_48)
            {
            }
        }

        /// <summary>
        /// IcaConnectionAcceptComplete follows the session-id pattern.
        /// ToString(CultureInfo.InvariantCulture) on a uint yields plain decimal digits, so 42
        /// becomes "42".
        /// </summary>
        public static void IcaConnectionAcceptComplete(uint iSessionId)
        {
            try
            {
                var localTicks_50 = HighResolutionTime.Now;
                var globalTicks_51 = DateTime.UtcNow.Ticks;
                var blob_49 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_51, localTicks_50, null, "IcaEventDefinitions.IIcaStressEvent.IcaConnectionAcceptComplete", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_49 != null)
                    Tracing.TraceXmlBlob(Trace, blob_49);
            }
            catch (Exception ex_52)
            {
            }
        }

        /// <summary>
        /// SwitchDisplayToRemote traces one session-id field under its event name.
        /// </summary>
        public static void SwitchDisplayToRemote(uint iSessionId)
        {
            try
            {
                var localTicks_54 = HighResolutionTime.Now;
                var globalTicks_55 = DateTime.UtcNow.Ticks;
                var blob_53 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_55, localTicks_54, null, "IcaEventDefinitions.IIcaStressEvent.SwitchDisplayToRemote", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_53 != null)
                    Tracing.TraceXmlBlob(Trace, blob_53);
            }
            catch (Exception ex_56)
            {
            }
        }

        /// <summary>
        /// SwitchDisplayToRemoteComplete carries the same field as SwitchDisplayToRemote and does
        /// not take the bRestoreConsole value that the local-switch events record.
        /// </summary>
        public static void SwitchDisplayToRemoteComplete(uint iSessionId)
        {
            try
            {
                var localTicks_58 = HighResolutionTime.Now;
                var globalTicks_59 = DateTime.UtcNow.Ticks;
                var blob_57 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_59, localTicks_58, null, "IcaEventDefinitions.IIcaStressEvent.SwitchDisplayToRemoteComplete", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_57 != null)
                    Tracing.TraceXmlBlob(Trace, blob_57);
            }
            catch (Exception ex_60)
            {
            }
        }

        /// <summary>
        /// SwitchDisplayToLocal has two fields, so the names, type names and values arrays each
        /// hold two entries. They must stay in the same order, or a value would be labelled with
        /// the wrong name or type.
        /// </summary>
        public static void SwitchDisplayToLocal(uint iSessionId, int bRestoreConsole)
        {
            try
            {
                var localTicks_62 = HighResolutionTime.Now;
                var globalTicks_63 = DateTime.UtcNow.Ticks;
                // Worked case: session 5 with bRestoreConsole 1 gives names {"iSessionId",
                // "bRestoreConsole"}, types {"System.UInt32", "System.Int32"} and values {"5",
                // "1"}. The flag is an int, and any int is written as is, so -3 appears as "-3".
                var blob_61 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_63, localTicks_62, null, "IcaEventDefinitions.IIcaStressEvent.SwitchDisplayToLocal", new[] { "iSessionId", "bRestoreConsole" }, new[] { "System.UInt32", "System.Int32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture), bRestoreConsole.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_61 != null)
                    Tracing.TraceXmlBlob(Trace, blob_61);
            }
            catch (Exception ex_64)
            {
            }
        }

        /// <summary>
        /// SwitchDisplayToLocalComplete records the same two fields, in the same order, as
        /// SwitchDisplayToLocal.
        /// </summary>
        public static void SwitchDisplayToLocalComplete(uint iSessionId, int bRestoreConsole)
        {
            try
            {
                var localTicks_66 = HighResolutionTime.Now;
                var globalTicks_67 = DateTime.UtcNow.Ticks;
                // Both values go through int or uint ToString with the invariant culture, so the
                // second entry is the decimal text of bRestoreConsole rather than a boolean word.
                var blob_65 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_67, localTicks_66, null, "IcaEventDefinitions.IIcaStressEvent.SwitchDisplayToLocalComplete", new[] { "iSessionId", "bRestoreConsole" }, new[] { "System.UInt32", "System.Int32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture), bRestoreConsole.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_65 != null)
                    Tracing.TraceXmlBlob(Trace, blob_65);
            }
            catch (Exception ex_68)
            {
            }
        }

        /// <summary>
        /// ExchangeTicketToCredential records only the session id. No ticket or credential data is
        /// passed to this method or written to the trace.
        /// </summary>
        public static void ExchangeTicketToCredential(uint iSessionId)
        {
            try
            {
                var localTicks_70 = HighResolutionTime.Now;
                var globalTicks_71 = DateTime.UtcNow.Ticks;
                var blob_69 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_71, localTicks_70, null, "IcaEventDefinitions.IIcaStressEvent.ExchangeTicketToCredential", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_69 != null)
                    Tracing.TraceXmlBlob(Trace, blob_69);
            }
            catch (Exception ex_72)
            {
            }
        }

        /// <summary>
        /// ExchangeTicketToCredentialComplete likewise records only the session id, with the same
        /// field layout as ExchangeTicketToCredential.
        /// </summary>
        public static void ExchangeTicketToCredentialComplete(uint iSessionId)
        {
            try
            {
                var localTicks_74 = HighResolutionTime.Now;
                var globalTicks_75 = DateTime.UtcNow.Ticks;
                var blob_73 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_75, localTicks_74, null, "IcaEventDefinitions.IIcaStressEvent.ExchangeTicketToCredentialComplete", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_73 != null)
                    Tracing.TraceXmlBlob(Trace, blob_73);
            }
            catch (Exception ex_76)
            {
            }
        }

        /// <summary>
        /// RequestAutoLogon traces the session id, and logging is the method's only effect.
        /// </summary>
        public static void RequestAutoLogon(uint iSessionId)
        {
            try
            {
                var localTicks_78 = HighResolutionTime.Now;
                var globalTicks_79 = DateTime.UtcNow.Ticks;
                var blob_77 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_79, localTicks_78, null, "IcaEventDefinitions.IIcaStressEvent.RequestAutoLogon", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_77 != null)
                    Tracing.TraceXmlBlob(Trace, blob_77);
            }
            catch (Exception ex_80)
            {
            }
        }

        /// <summary>
        /// AutoLogonProcessed has the same UInt32 field. It has no link to a RequestAutoLogon
        /// record other than the session id value the caller passes.
        /// </summary>
        public static void AutoLogonProcessed(uint iSessionId)
        {
            try
            {
                var localTicks_82 = HighResolutionTime.Now;
                var globalTicks_83 = DateTime.UtcNow.Ticks;
                var blob_81 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_83, localTicks_82, null, "IcaEventDefinitions.IIcaStressEvent.AutoLogonProcessed", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_81 != null)
                    Tracing.TraceXmlBlob(Trace, blob_81);
            }
            catch (Exception ex_84)
            {
            }
        }

        /// <summary>
        /// Cde_CalculateRSOP keeps the underscore in both the method name and the event name
        /// string, so the two match exactly.
        /// </summary>
        public static void Cde_CalculateRSOP(uint iSessionId)
        {
            try
            {
                var localTicks_86 = HighResolutionTime.Now;
                var globalTicks_87 = DateTime.UtcNow.Ticks;
                var blob_85 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_87, localTicks_86, null, "IcaEventDefinitions.IIcaStressEvent.Cde_CalculateRSOP", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_85 != null)
                    Tracing.TraceXmlBlob(Trace, blob_85);
            }
            catch (Exception ex_88)
            {
            }
        }

        /// <summary>
        /// Cde_CalculateRSOPComplete uses the same Cde_ prefix in its event name literal.
        /// </summary>
        public static void Cde_CalculateRSOPComplete(uint iSessionId)
        {
            try
            {
                var localTicks_90 = HighResolutionTime.Now;
                var globalTicks_91 = DateTime.UtcNow.Ticks;
                var blob_89 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_91, localTicks_90, null, "IcaEventDefinitions.IIcaStressEvent.Cde_CalculateRSOPComplete", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_89 != null)
                    Tracing.TraceXmlBlob(Trace, blob_89);
            }
            catch (Exception ex_92)
            {
            }
        }

        /// <summary>
        /// LogonUserEvent records the session id as its only field. The text reaching the sink is
        /// whatever TraceXmlBlob produces from the blob.
        /// </summary>
        public static void LogonUserEvent(uint iSessionId)
        {
            try
            {
                var localTicks_94 = HighResolutionTime.Now;
                var globalTicks_95 = DateTime.UtcNow.Ticks;
                var blob_93 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_95, localTicks_94, null, "IcaEventDefinitions.IIcaStressEvent.LogonUserEvent", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_93 != null)
                    Tracing.TraceXmlBlob(Trace, blob_93);
            }
            catch (Exception ex_96)
            {
            }
        }

        /// <summary>
        /// LogoffUserEvent follows the same one-field shape as LogonUserEvent.
        /// </summary>
        public static void LogoffUserEvent(uint iSessionId)
        {
            try
            {
                var localTicks_98 = HighResolutionTime.Now;
                var globalTicks_99 = DateTime.UtcNow.Ticks;
                var blob_97 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_99, localTicks_98, null, "IcaEventDefinitions.IIcaStressEvent.LogoffUserEvent", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_97 != null)
                    Tracing.TraceXmlBlob(Trace, blob_97);
            }
            catch (Exception ex_100)
            {
            }
        }

        /// <summary>
        /// GetLicense traces the session id only; no license value is passed in or recorded.
        /// </summary>
        public static void GetLicense(uint iSessionId)
        {
            try
            {
                var localTicks_102 = HighResolutionTime.Now;
                var globalTicks_103 = DateTime.UtcNow.Ticks;
                var blob_101 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_103, localTicks_102, null, "IcaEventDefinitions.IIcaStressEvent.GetLicense", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_101 != null)
                    Tracing.TraceXmlBlob(Trace, blob_101);
            }
            catch (Exception ex_104)
            {
            }
        }

        /// <summary>
        /// GetLicenseComplete has the same field as GetLicense, so records of the pair differ only
        /// by event name, value and timestamps.
        /// </summary>
        public static void GetLicenseComplete(uint iSessionId)
        {
            try
            {
                var localTicks_106 = HighResolutionTime.Now;
                var globalTicks_107 = DateTime.UtcNow.Ticks;
                var blob_105 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_107, localTicks_106, null, "IcaEventDefinitions.IIcaStressEvent.GetLicenseComplete", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_105 != null)
                    Tracing.TraceXmlBlob(Trace, blob_105);
            }
            catch (Exception ex_108)
            {
            }
        }

        /// <summary>
        /// RequestShellLaunch records one UInt32 field. Its event name has no Cde_ prefix, while
        /// the matching completion event's name does.
        /// </summary>
        public static void RequestShellLaunch(uint iSessionId)
        {
            try
            {
                var localTicks_110 = HighResolutionTime.Now;
                var globalTicks_111 = DateTime.UtcNow.Ticks;
                var blob_109 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_111, localTicks_110, null, "IcaEventDefinitions.IIcaStressEvent.RequestShellLaunch", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_109 != null)
                    Tracing.TraceXmlBlob(Trace, blob_109);
            }
            catch (Exception ex_112)
            {
            }
        }

        /// <summary>
        /// Cde_ShellLaunchComplete keeps the Cde_ prefix in its event name literal, unlike
        /// RequestShellLaunch.
        /// </summary>
        public static void Cde_ShellLaunchComplete(uint iSessionId)
        {
            try
            {
                var localTicks_114 = HighResolutionTime.Now;
                var globalTicks_115 = DateTime.UtcNow.Ticks;
                var blob_113 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_115, localTicks_114, null, "IcaEventDefinitions.IIcaStressEvent.Cde_ShellLaunchComplete", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_113 != null)
                    Tracing.TraceXmlBlob(Trace, blob_113);
            }
            catch (Exception ex_116)
            {
            }
        }

        /// <summary>
        /// RequestShellTerminate and ShellTerminateComplete both use unprefixed event names and the
        /// same session-id field.
        /// </summary>
        public static void RequestShellTerminate(uint iSessionId)
        {
            try
            {
                var localTicks_118 = HighResolutionTime.Now;
                var globalTicks_119 = DateTime.UtcNow.Ticks;
                var blob_117 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_119, localTicks_118, null, "IcaEventDefinitions.IIcaStressEvent.RequestShellTerminate", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_117 != null)
                    Tracing.TraceXmlBlob(Trace, blob_117);
            }
            catch (Exception ex_120)
            {
            }
        }

        /// <summary>
        /// ShellTerminateComplete follows the same pattern. An exception from any step is dropped
        /// by the empty catch, so a failing sink loses this record silently.
        /// </summary>
        public static void ShellTerminateComplete(uint iSessionId)
        {
            try
            {
                var localTicks_122 = HighResolutionTime.Now;
                var globalTicks_123 = DateTime.UtcNow.Ticks;
                var blob_121 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_123, localTicks_122, null, "IcaEventDefinitions.IIcaStressEvent.ShellTerminateComplete", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_121 != null)
                    Tracing.TraceXmlBlob(Trace, blob_121);
            }
            catch (Exception ex_124)
            {
            }
        }

        /// <summary>
        /// BrokenConnection traces only the session id and does not itself close or touch any
        /// connection.
        /// </summary>
        public static void BrokenConnection(uint iSessionId)
        {
            try
            {
                var localTicks_126 = HighResolutionTime.Now;
                var globalTicks_127 = DateTime.UtcNow.Ticks;
                var blob_125 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_127, localTicks_126, null, "IcaEventDefinitions.IIcaStressEvent.BrokenConnection", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_125 != null)
                    Tracing.TraceXmlBlob(Trace, blob_125);
            }
            catch (Exception ex_128)
            {
            }
        }

        /// <summary>
        /// NewSessionCreated records the session id but neither creates a session nor checks that
        /// the id is new, so repeated calls with one id produce repeated records.
        /// </summary>
        public static void NewSessionCreated(uint iSessionId)
        {
            try
            {
                var localTicks_130 = HighResolutionTime.Now;
                var globalTicks_131 = DateTime.UtcNow.Ticks;
                var blob_129 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_131, localTicks_130, null, "IcaEventDefinitions.IIcaStressEvent.NewSessionCreated", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_129 != null)
                    Tracing.TraceXmlBlob(Trace, blob_129);
            }
            catch (Exception ex_132)
            {
            }
        }

        /// <summary>
        /// SessionDestroyed follows the same sequence as every other event method: timestamps,
        /// enabled check, blob, then sink, with every exception swallowed.
        /// </summary>
        public static void SessionDestroyed(uint iSessionId)
        {
            try
            {
                var localTicks_134 = HighResolutionTime.Now;
                var globalTicks_135 = DateTime.UtcNow.Ticks;
                var blob_133 = IsEnabled == null || IsEnabled(1, 0)
                  ? Tracing.ToXml("1.1.0.0", globalTicks_135, localTicks_134, null, "IcaEventDefinitions.IIcaStressEvent.SessionDestroyed", new[] { "iSessionId" }, new[] { "System.UInt32" }, new[] { iSessionId.ToString(CultureInfo.InvariantCulture) })
                  : null;
                if (blob_133 != null)
                    Tracing.TraceXmlBlob(Trace, blob_133);
            }
            catch (Exception ex_136)
            {
            }
        }
    }
}
