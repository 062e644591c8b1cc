/*
 * Event arguments for a session round trip. The constructor always stores the round-trip time, the
 * network latency and four bandwidth figures. It then reads an optional flat int array of
 * token/value pairs, where each token indexes a table of frame-duration parameter names. Fixed
 * properties unbox the always-present values. The nullable frame properties return null for any
 * duration whose token was not supplied.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    [Serializable()]
    public class SemsRoundtripEventArgs : SemsMetricsPublishingEventArgs
    {
        // Constants

        public const int RoundtripUnavailable = -1;

        /// <summary>
        /// The key names are public constants, so code outside the class can refer to the same
        /// parameter keys.
        /// </summary>
        public const string roundtripParamName = "roundtripTime";
        public const string networkLatencyParamName = "networkLatency";
        public const string outputBandwidthUsedParamName = "outputBandwidthUsed";
        public const string inputBandwidthUsedParamName = "inputBandwidthUsed";
        public const string outputBandwidthAvailParamName = "outputBandwidthAvailable";
        public const string inputBandwidthAvailParamName = "inputBandwidthAvailable";

        public const string firstDrawRoundTripDurationParamName = "firstDrawRoundTripDuration";
        public const string euemTriggerRoundTripDurationParamName = "euemTriggerRoundTripDuration";
        public const string wdTriggerRoundTripDurationParamName = "wdTriggerRoundTripDuration";
        public const string frameCutRoundTripDurationParamName = "frameCutRoundTripDuration";
        public const string frameSendRoundTripDurationParamName = "frameSendRoundTripDuration";

        /// <summary>
        /// The token number is the position in this table, and it does not follow the order the
        /// constants are declared in: 0 first draw, 1 euem trigger, 2 frame cut, 3 frame send, 4 wd
        /// trigger.
        /// </summary>
        private static readonly string[] paramNameLookup = 
            new string[] {firstDrawRoundTripDurationParamName, 
                          euemTriggerRoundTripDurationParamName,
                          frameCutRoundTripDurationParamName,
                          frameSendRoundTripDurationParamName,
                          wdTriggerRoundTripDurationParamName};

        /// <summary>
        /// The four bandwidth figures are stored as uint and the two timings as int; each getter
        /// must unbox to exactly that type.
        /// </summary>
        protected internal SemsRoundtripEventArgs(DateTime timestamp, 
            uint sessionId, string semsSessionId, int roundtripTimeInMS, int networkLatency,
            uint outputBandwidthUsed, uint inputBandwidthUsed,
            uint outputBandwidthAvailable, uint inputBandwidthAvailable, int[] values) :
            base(timestamp, sessionId, semsSessionId)
        {
            AddParameter(roundtripParamName, roundtripTimeInMS);
            AddParameter(networkLatencyParamName, networkLatency);
            AddParameter(outputBandwidthUsedParamName, outputBandwidthUsed);
            AddParameter(inputBandwidthUsedParamName, inputBandwidthUsed);
            AddParameter(outputBandwidthAvailParamName, outputBandwidthAvailable);
            AddParameter(inputBandwidthAvailParamName, inputBandwidthAvailable);

            // A null values array is allowed and simply adds no frame durations.
            if (values != null)
            {
                // The values array needs to be token/value pairs which aren't contained in 
                // a Hashtable or Dictionary subtype (otherwise they'll have to be boxed.)
                if (1 == (values.Length & 1))
                {
                    // Thrown when the length is odd; for example, 5 & 1 is 1, which would leave a
                    // token with no value.
                    throw new ArgumentOutOfRangeException("values");
                }

                // Check token range and skip the value element
                IEnumerator valueEnumerator = values.GetEnumerator();

                // Each pass calls MoveNext twice, first for the token and then for its value. The
                // even-length check guarantees the second call lands on a value. For example, {3,
                // 12, 4, 7} stores frameSend = 12 and wdTrigger = 7.
                while (valueEnumerator.MoveNext())
                {
                    // Check that the token of the token/value pair is valid
                    int token = (int)valueEnumerator.Current;

                    // Tokens must be 0 to 4, the bounds of the lookup table; anything else throws
                    // before it is used as an index.
                    if (token < 0 || token >= paramNameLookup.Length)
                    {
                        throw new ArgumentOutOfRangeException("values");
                    }

                    // Skip to the value portion in the token/value pair
                    valueEnumerator.MoveNext();
                    // Look the token up in the list of named parameters and add the
                    // value as a parameter.
                    AddParameter(paramNameLookup[token], (int)valueEnumerator.Current);
                }
            }
        }

        /// <summary>
        /// The values in the fixed properties are always present because the constructor stores
        /// them before it reads the token pairs.
        /// </summary>
        public int RoundtripTimeInMS
        {
            get { return (int)GetParameter(roundtripParamName); }
        }

        public int NetworkLatencyInMS
        {
            get { return (int)GetParameter(networkLatencyParamName); }
        }

        public uint OutputBandwidthUsed
        {
            get { return (uint)GetParameter(outputBandwidthUsedParamName); }
        }

        public uint InputBandwidthUsed
        {
            get { return (uint)GetParameter(inputBandwidthUsedParamName); }
        }

        public uint OutputBandwidthAvailable
        {
            get { return (uint)GetParameter(outputBandwidthAvailParamName); }
        }

        public uint InputBandwidthAvailable
        {
            get { return (uint)GetParameter(inputBandwidthAvailParamName); }
        }

        /// <summary>
        /// Token 0. It returns null unless that token appeared in the values array.
        /// </summary>
        public int? FrameFirstDrawDuration
        {
            get
            {
                return ( ContainsParameter( firstDrawRoundTripDurationParamName, typeof(int) ) ?
                         ( ( int ) GetParameter( firstDrawRoundTripDurationParamName ) ) : ( default(int?) ) );
            }
        }

        /// <summary>
        /// Token 1 in the values array.
        /// </summary>
        public int? FrameEuemTriggerDuration
        {
            get
            {
                return ( ContainsParameter( euemTriggerRoundTripDurationParamName, typeof( int ) ) ?
                         ( ( int ) GetParameter( euemTriggerRoundTripDurationParamName ) ) : ( default( int? ) ) );
            }
        }

        /// <summary>
        /// Token 4 in the values array, although its constant is declared third.
        /// </summary>
        public int? FrameWdTriggerDuration
        {
            get
            {
                return ( ContainsParameter( wdTriggerRoundTripDurationParamName, typeof( int ) ) ?
                         ( ( int ) GetParameter( wdTriggerRoundTripDurationParamName ) ) : ( default( int? ) ) );
            }
        }

        /// <summary>
        /// Token 2 in the values array.
        /// </summary>
        public int? FrameCutDuration
        {
            get
            {
                return ( ContainsParameter( frameCutRoundTripDurationParamName, typeof( int ) ) ?
                         ( ( int ) GetParameter( frameCutRoundTripDurationParamName ) ) : ( default( int? ) ) );
            }
        }

        /// <summary>
        /// Token 3 in the values array.
        /// </summary>
        public int? FrameSendDuration
        {
            get
            {
                return ( ContainsParameter( frameSendRoundTripDurationParamName, typeof( int ) ) ?
                         ( ( int ) GetParameter( frameSendRoundTripDurationParamName ) ) : ( default( int? ) ) );
            }
        }


    }
}
