/*
 * Event arguments for server startup timings that are filled in step by step. Internal code sets
 * each timing or time through an internal property setter, which stores it as a named parameter.
 * Once Freeze is called, every further setter call throws. Getters return null for values that
 * were never set.
 */
using System;

namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    public class SemsServerStartupTimesEventArgs : SemsMetricsPublishingEventArgs
    {
        private const string scsdParamName = "scsd";
        private const string cosdParamName = "cosd";
        private const string pncosdParamName = "pncosd";
        private const string consdParamName = "consd";
        private const string casdParamName = "casd";
        private const string plsdParamName = "plsd";
        private const string lsesdParamName = "lsesd";
        private const string dmsdParamName = "dmsd";
        private const string pcsdParamName = "pcsd";
        private const string sssdParamName = "sssd";
        private const string startTimeParamName = "startTime";
        private const string endTimeParamName = "endTime";

        /// <summary>
        /// Passes no timestamp to the base class, unlike the other event types; every timing and
        /// time is added afterwards through the setters.
        /// </summary>
        protected internal SemsServerStartupTimesEventArgs(uint session, string semsSessionId) : base(session, semsSessionId)
        {
        }

        /// <summary>
        /// Starts false and only ever moves to true through Freeze; nothing in the class unfreezes.
        /// </summary>
        private bool frozen;

        internal bool IsFrozen
        {
            get { return frozen; }
            private set { frozen = value; }
        }

        /// <summary>
        /// Call this after the last setter; after it, both Add helpers throw
        /// InvalidOperationException.
        /// </summary>
        internal void Freeze()
        {
            IsFrozen = true;
        }

        /// <summary>
        /// Each timing property pairs an internal setter with a public getter over the same key.
        /// </summary>
        public uint? Scsd
        {
            get { return GetNullableIntParameter(scsdParamName); }
            internal set { AddNullableIntParameter(scsdParamName, value); }
        }

        public uint? Cosd
        {
            get { return GetNullableIntParameter(cosdParamName); }
            internal set { AddNullableIntParameter(cosdParamName, value); }
        }

        public uint? Pncosd
        {
            get { return GetNullableIntParameter(pncosdParamName); }
            internal set { AddNullableIntParameter(pncosdParamName, value); }
        }

        public uint? Consd
        {
            get { return GetNullableIntParameter(consdParamName); }
            internal set { AddNullableIntParameter(consdParamName, value); }
        }

        public uint? Casd
        {
            get { return GetNullableIntParameter(casdParamName); }
            internal set { AddNullableIntParameter(casdParamName, value); }
        }

        public uint? Plsd
        {
            get { return GetNullableIntParameter(plsdParamName); }
            internal set { AddNullableIntParameter(plsdParamName, value); }
        }

        public uint? Lsesd
        {
            get { return GetNullableIntParameter(lsesdParamName); }
            internal set { AddNullableIntParameter(lsesdParamName, value); }
        }
        
        public uint? Dmsd
        {
            get { return GetNullableIntParameter(dmsdParamName); }
            internal set { AddNullableIntParameter(dmsdParamName, value); }
        }

        public uint? Pcsd
        {
            get { return GetNullableIntParameter(pcsdParamName); }
            internal set { AddNullableIntParameter(pcsdParamName, value); }
        }

        public uint? Sssd
        {
            get { return GetNullableIntParameter(sssdParamName); }
            internal set { AddNullableIntParameter(sssdParamName, value); }
        }

        /// <summary>
        /// The start and end times use the DateTime helpers, so they are checked as DateTime rather
        /// than uint.
        /// </summary>
        public DateTime? StartTime
        {
            get { return GetNullableDateTimeParameter(startTimeParamName); }
            internal set { AddNullableDateTimeParameter(startTimeParamName, value); }
        }


        public DateTime? EndTime
        {
            get { return GetNullableDateTimeParameter(endTimeParamName); }
            internal set { AddNullableDateTimeParameter(endTimeParamName, value); }
        }

        /// <summary>
        /// Stores a uint? unless the event is frozen. Boxing a uint? yields either a plain uint or
        /// null, which is why the getter checks for typeof(uint) rather than uint?.
        /// </summary>
        protected void AddNullableIntParameter(string name, uint? value)
        {
            if (IsFrozen)
            {
                throw new InvalidOperationException("Can't add values to frozen event");
            }

            AddParameter(name, value);
        }

        /// <summary>
        /// Returns null unless a parameter with this key is stored as a uint.
        /// </summary>
        protected uint? GetNullableIntParameter(string name)
        {
            if (ContainsParameter(name, typeof (uint)))
            {
                return (uint?) GetParameter(name);
            }

            return null;
        }

        /// <summary>
        /// Same frozen guard as the int helper; a boxed DateTime? is a plain DateTime or null.
        /// </summary>
        protected void AddNullableDateTimeParameter(string name, DateTime? value)
        {
            if (IsFrozen)
            {
                throw new InvalidOperationException("Can't add values to frozen event");
            }

            AddParameter(name, value);
        }

        /// <summary>
        /// Returns null unless a parameter with this key is stored as a DateTime.
        /// </summary>
        protected DateTime? GetNullableDateTimeParameter(string name)
        {
            if (ContainsParameter(name, typeof(DateTime)))
            {
                return (DateTime?)GetParameter(name);
            }

            return null;
        }

    }
}
