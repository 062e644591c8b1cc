/*
 * Event arguments for client startup timings. The constructor stores the launch type, the
 * shared-session flag and the application name. It then reads a flat int array of token/value
 * pairs, where each token is an index into a fixed table of parameter names. Only the timings
 * whose tokens appear in the array are stored. Each nullable timing property returns null when its
 * token was absent.
 */
using System;

namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    public class SemsClientStartupTimesEventArgs : SemsMetricsPublishingEventArgs
    {
        private const string launchTypeParamName = "launchType";
        private const string isSharedSessionParamName = "isSharedSession";
        private const string applicationNameParamName = "applicationName";
        private const string scdParamName = "scd";
        private const string aecdParamName = "aecd";
        private const string cocdParamName = "cocd";
        private const string recdParamName = "recd";
        private const string rewdParamName = "rewd";
        private const string nrcdParamName = "nrcd";
        private const string nrwdParamName = "nrwd";
        private const string trwdParamName = "trwd";
        private const string lpwdParamName = "lpwd";
        private const string ifdcdParamName = "ifdcd";
        private const string slcdParamName = "slcd";
        private const string sccdParamName = "sccd";
        private const string cfdcdParamName = "cfdcd";
        private const string buccParamName = "bucc";

        /// <summary>
        /// Position in this table is the token number that callers put in the values array, from 0
        /// for scd to 13 for bucc. Inserting or reordering entries changes which timing every
        /// existing token lands on.
        /// </summary>
        private static readonly string[] paramNameLookup =
        {
            scdParamName,
            aecdParamName,
            cocdParamName,
            recdParamName,
            rewdParamName,
            nrcdParamName,
            nrwdParamName,
            trwdParamName,
            lpwdParamName,
            ifdcdParamName,
            slcdParamName,
            sccdParamName,
            cfdcdParamName,
            buccParamName
        };

        /// <summary>
        /// All argument checks run before any parameter is added. If a bad token is found partway
        /// through the loop, the constructor throws, so no partly built instance is ever returned.
        /// </summary>
        protected internal SemsClientStartupTimesEventArgs(
            DateTime timestamp,
            uint sessionId,
            string semsSessionId,
            string launchType,
            bool isSharedSession,
            string applicationName,
            int[] values)
            : base(timestamp, sessionId, semsSessionId)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values", "Values array must not be null");
            }

            // An empty array is rejected as well as null, so at least one timing pair is always
            // present.
            if (values.Length == 0)
            {
                throw new ArgumentException("Values must be supplied", "values");
            }

            // An odd length would leave a token with no value after it; for example, length 3
            // fails here because 3 % 2 is 1.
            if (values.Length % 2 != 0)
            {
                throw new ArgumentException("Values must be an even length array", "values");
            }

            // The exception's parameter name is the stored key constant, which reads the same as
            // the constructor argument name.
            if (applicationName == null)
            {
                throw new ArgumentNullException(applicationNameParamName);
            }

            if (launchType == null)
            {
                throw new ArgumentNullException(launchTypeParamName);
            }

            AddParameter(launchTypeParamName, launchType);
            AddParameter(isSharedSessionParamName, isSharedSession);
            AddParameter(applicationNameParamName, applicationName);

            // Steps two at a time: values[index] is the token and values[index + 1] its timing.
            // For example, {0, 120, 3, 45} stores scd = 120 and recd = 45; the other twelve
            // timings stay absent. The even-length check above guarantees that index + 1 is in
            // range.
            for (var index = 0; index < values.Length; index += 2)
            {
                int valueIndex = values[index];
                // Negative tokens and tokens of 14 or more are rejected, and the bad token is
                // reported as the exception's actual value.
                if (valueIndex >= 0 && valueIndex < paramNameLookup.Length)
                {
                    AddParameter(paramNameLookup[values[index]], values[index + 1]);
                }
                else
                {
                    throw new ArgumentOutOfRangeException("values", valueIndex,
                                                          "Invalid client startup parameter");
                }
            }
        }

        public string LaunchType
        {
            get { return (string)GetParameter(launchTypeParamName); }
        }

        /// <summary>
        /// Unboxes the bool stored by the constructor.
        /// </summary>
        public bool IsSharedSession
        {
            get { return (bool)GetParameter(isSharedSessionParamName); }
        }

        public string ApplicationName
        {
            get { return (string)GetParameter(applicationNameParamName); }
        }

        /// <summary>
        /// Token 0. It returns null when that token never appeared in the values array, and the
        /// stored int otherwise. Every timing property below follows the same pattern with its own
        /// key.
        /// </summary>
        public int? Scd
        {
            get
            {
                if (ContainsParameter(scdParamName, typeof(int)))
                {
                    return (int)GetParameter(scdParamName);
                }

                return null;
            }
        }

        /// <summary>
        /// Token 1 in the values array.
        /// </summary>
        public int? Aecd
        {
            get
            {
                if (ContainsParameter(aecdParamName, typeof(int)))
                {
                    return (int)GetParameter(aecdParamName);
                }

                return null;
            }
        }

        /// <summary>
        /// Token 2 in the values array.
        /// </summary>
        public int? Cocd
        {
            get
            {
                if (ContainsParameter(cocdParamName, typeof(int)))
                {
                    return (int)GetParameter(cocdParamName);
                }

                return null;
            }
        }

        /// <summary>
        /// Token 3 in the values array.
        /// </summary>
        public int? Recd
        {
            get
            {
                if (ContainsParameter(recdParamName, typeof(int)))
                {
                    return (int)GetParameter(recdParamName);
                }

                return null;
            }
        }

        /// <summary>
        /// Token 4 in the values array.
        /// </summary>
        public int? Rewd
        {
            get
            {
                if (ContainsParameter(rewdParamName, typeof(int)))
                {
                    return (int)GetParameter(rewdParamName);
                }

                return null;
            }
        }

        /// <summary>
        /// Token 5 in the values array.
        /// </summary>
        public int? Nrcd
        {
            get
            {
                if (ContainsParameter(nrcdParamName, typeof(int)))
                {
                    return (int)GetParameter(nrcdParamName);
                }

                return null;
            }
        }

        /// <summary>
        /// Token 6 in the values array.
        /// </summary>
        public int? Nrwd
        {
            get
            {
                if (ContainsParameter(nrwdParamName, typeof(int)))
                {
                    return (int)GetParameter(nrwdParamName);
                }

                return null;
            }
        }

        /// <summary>
        /// Token 7 in the values array.
        /// </summary>
        public int? Trwd
        {
            get
            {
                if (ContainsParameter(trwdParamName, typeof(int)))
                {
                    return (int)GetParameter(trwdParamName);
                }

                return null;
            }
        }

        /// <summary>
        /// Token 8 in the values array.
        /// </summary>
        public int? Lpwd
        {
            get
            {
                if (ContainsParameter(lpwdParamName, typeof(int)))
                {
                    return (int)GetParameter(lpwdParamName);
                }

                return null;
            }
        }

        /// <summary>
        /// Token 9 in the values array.
        /// </summary>
        public int? Ifdcd
        {
            get
            {
                if (ContainsParameter(ifdcdParamName, typeof(int)))
                {
                    return (int)GetParameter(ifdcdParamName);
                }

                return null;
            }
        }

        /// <summary>
        /// Token 10 in the values array.
        /// </summary>
        public int? Slcd
        {
            get
            {
                if (ContainsParameter(slcdParamName, typeof(int)))
                {
                    return (int)GetParameter(slcdParamName);
                }

                return null;
            }
        }

        /// <summary>
        /// Token 11 in the values array.
        /// </summary>
        public int? Sccd
        {
            get
            {
                if (ContainsParameter(sccdParamName, typeof(int)))
                {
                    return (int)GetParameter(sccdParamName);
                }

                return null;
            }
        }

        /// <summary>
        /// Token 12 in the values array.
        /// </summary>
        public int? Cfdcd
        {
            get
            {
                if (ContainsParameter(cfdcdParamName, typeof(int)))
                {
                    return (int)GetParameter(cfdcdParamName);
                }

                return null;
            }
        }
        
        /// <summary>
        /// Token 13, the last entry in the lookup table.
        /// </summary>
        public int? Bucc
        {
            get
            {
                if (ContainsParameter(buccParamName, typeof(int)))
                {
                    return (int)GetParameter(buccParamName);
                }

                return null;
            }
        }
    }
}
