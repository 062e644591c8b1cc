namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// Abstract base class for all the publishing events done by the Metrics Publisher
    /// </summary>
    [Serializable]
    public abstract class SemsMetricsPublishingEventArgs : EventArgs
    {
        /// <summary>
        /// Name of the sessionId parameter
        /// </summary>
        private const string sessionParamName = "sessionId";

        /// <summary>
        /// Name of the timestamp parameter
        /// </summary>
        private const string timestampParamName = "timestamp";

        /// <summary>
        /// Name of the semsSessionId parameter
        /// </summary>
        private const string semsSessionIdParamName = "semsSessionId";

        /// <summary>
        /// Values of the additional contextual parameters the instance has on for it
        /// </summary>
        private readonly IDictionary<string, object> paramValues;

        /// <summary>
        /// Constructs a new instance of this class, setting the timestamp, the sessionId
        /// and the SEMS session Id 
        /// </summary>
        /// <param name="timestamp">When the event occurred</param>
        /// <param name="session">What session the event occurred in</param>
        /// <param name="semsSessionId">The working directory SEMS session Id where the events occurred</param>
        protected internal SemsMetricsPublishingEventArgs(DateTime timestamp, uint session, string semsSessionId)
            : this(session, semsSessionId)
        {
            // The timestamp is added after the base parameters. The Timestamp setter adds under
            // the same name, so setting it on an instance built with this constructor throws
            // ParameterAlreadyExistsException.
            this.AddParameter(timestampParamName, timestamp);
        }

        /// <summary>
        /// Constructs a new instance of this class, setting the sessionId and the SEMS session Id;
        /// it does not set an internal timestamp parameter to make this publication self contained, so
        /// it is expected that subclasses will include their own timestamp parameter that can be used
        /// to assess ordering between events
        /// </summary>
        /// <param name="session">What session the event occurred in</param>
        /// <param name="semsSessionId">The working directory SEMS session Id where the events occurred</param>
        protected internal SemsMetricsPublishingEventArgs(uint session, string semsSessionId)
        {
            // The dictionary is sorted by key, so two instances with equal keys enumerate in the
            // same order. Equals relies on this to compare them pair by pair.
            this.paramValues = new SortedDictionary<string, object>();
            // The session id is added before the null check below, but a null semsSessionId still
            // throws before the object is usable.
            this.AddParameter(SemsMetricsPublishingEventArgs.sessionParamName, session);
            if (semsSessionId == null)
            {
                throw new ArgumentNullException(SemsMetricsPublishingEventArgs.semsSessionIdParamName);
            }
            this.AddParameter(semsSessionIdParamName, semsSessionId);
        }

        /// <summary>
        /// Determines whether the instance contains a particular contextual parameter
        /// and whether it is of a specific type
        /// </summary>
        /// <param name="name">The parameter name</param>
        /// <param name="type">The type, or null if you only want to know if it is a parameter</param>
        /// <returns>True if it is a parameter and (if specified) of that type</returns>
        public bool ContainsParameter(string name, Type type)
        {
            if (!this.paramValues.ContainsKey(name))
            {
                // no parameter called that name
                return false;
            }

            object value = this.paramValues[name];
            // A null value matches any type that is asked for, including a null type.
            if (value == null)
            {
                // always OK
                return true;
            }

            // The type must match exactly, so a subclass of the requested type is not a match. A
            // null type gives false for any non-null value.
            return value.GetType().Equals(type);
        }

        /// <summary>
        /// Gets the parameter value with the specified name
        /// </summary>
        /// <param name="name">Name of parameter</param>
        /// <returns>Its value</returns>
        public object GetParameter(string name)
        {
            // An unknown name throws KeyNotFoundException, so the typed properties throw when
            // their parameter was never added.
            return this.paramValues[name];
        }

        /// <summary>
        /// Adds a parameter with the specified name and value
        /// </summary>
        /// <typeparam name="T">The type of the parameter</typeparam>
        /// <param name="name">The name of the parameter</param>
        /// <param name="value">The value of the parameter</param>
        internal void AddParameter<T>(string name, T value)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            // Each parameter can be added only once. Names are case-sensitive, so "timestamp" and
            // "Timestamp" would be two separate keys.
            if (this.paramValues.ContainsKey(name))
            {
                throw new ParameterAlreadyExistsException(name);
            }

            this.paramValues.Add(name, value);
        }

        /// <summary>
        /// Property that gets the collection of keys for the parameters the objects has for
        /// contextual parameter
        /// </summary>
        public ICollection<string> ParameterNames
        {
            get { return this.paramValues.Keys; }
        }

        /// <summary>
        /// Parameter for the session of orgin
        /// </summary>
        public uint SessionId
        {
            get { return (uint)this.GetParameter(SemsMetricsPublishingEventArgs.sessionParamName); }
        }

        /// <summary>
        /// Parameter for when the event occurred
        /// </summary>
        public DateTime Timestamp
        {
            get { return (DateTime)this.GetParameter(SemsMetricsPublishingEventArgs.timestampParamName); }
            internal set { this.AddParameter(SemsMetricsPublishingEventArgs.timestampParamName, value); }
        }

        /// <summary>
        /// Property that returns the working directory session Id where events occurred
        /// </summary>
        public string SemsSessionId
        {
            get { return (string)this.GetParameter(SemsMetricsPublishingEventArgs.semsSessionIdParamName); }
        }

        /// <summary>
        /// Returns whether two <see cref="IEnumerable"/> instances are equal
        /// </summary>
        /// <param name="list1">The first list</param>
        /// <param name="list2">The other list</param>
        /// <returns>True if they are the same</returns>
        private static bool listEquality(IEnumerable list1, IEnumerable list2)
        {
            IEnumerator list1Enumerator = list1.GetEnumerator();
            foreach (object item in list2)
            {
                if (!list1Enumerator.MoveNext())
                {
                    return false;
                }
                // A null item in either list compares equal only to a null item in the other.
                if (!object.Equals(item, list1Enumerator.Current))
                {
                    return false;
                }
            }

            // make sure they were the same length
            if (list1Enumerator.MoveNext()) // ie there is now another item
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determines whether two event arguments are the same based on their parameters
        /// (but not their types)
        /// </summary>
        /// <param name="obj">The parameter against which to compare this instance</param>
        /// <returns>True if they are the same</returns>
        public override bool Equals(object obj)
        {
            SemsMetricsPublishingEventArgs comparisonObject = obj as SemsMetricsPublishingEventArgs;
            if (comparisonObject == null)
            {
                return false;
            }

            // quick check if the counts are the same. Will catch most disequalities here
            if (this.paramValues.Count != comparisonObject.paramValues.Count)
            {
                return false;
            }

            IEnumerator<KeyValuePair<string, object>> enumerator2 = comparisonObject.paramValues.GetEnumerator();
            foreach (KeyValuePair<string, object> pair1 in this.paramValues)
            {
                enumerator2.MoveNext();
                KeyValuePair<string, object> pair2 = enumerator2.Current;

                if (pair1.Key != pair2.Key)
                {
                    return false;
                }

                if ((pair1.Value == null) || (pair2.Value == null))
                {
                    // if either or both are null just see if they both are (ie they are the same)
                    if (pair2.Value != pair1.Value)
                    {
                        return false;
                    }
                }
                else if (!pair2.Value.Equals(pair1.Value))
                {
                    // if they aren't the same dig into them deeper if they are IEnumerable
                    object value1 = pair1.Value;
                    object value2 = pair2.Value;
                    if (value1.GetType() != value2.GetType())
                    {
                        return false;
                    }
                    else if (typeof(IEnumerable).IsAssignableFrom(value1.GetType()) && !typeof(string).IsAssignableFrom(value1.GetType()))
                    {
                        // if we are dealing with IEnumerables we should compare each item in the collection one
                        // by one to establish equality, which is what the listEquality method does.
                        // The last clause in the if statement means it won't apply to a string, which would cause
                        // the type check passed into the method below to fail
                        if (!listEquality((IEnumerable)value1, (IEnumerable)value2))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // not the same
                        return false;
                    }
                }
            }

            // assume they are the same if we got to here, note that we only look at the parameters in
            // comparisons, not the actual type of the event
            return true;
        }

        /// <summary>
        /// Calculates the hashcode for an object, only working properly on IEnumerable
        /// objects (with special handling for string objects)
        /// 
        /// Split out into a static method to make it easy to test
        /// </summary>
        /// <param name="theValue">Object value to calculate hashcode for</param>
        /// <returns>Hashcode for object</returns>
        private static int calculateHashcodeForObject(object theValue)
        {
            // the GetHashCode implementation was pretty much copied from what the a quick search of the
            // MSDN .net framework doco came up with - except for the handling of IEnumerable types
            // One of the main issues with this implementation of GetHashCode is that it might not provide a unique
            // hash over all the values. We don't expect to see any issues, because the SEMS events will mostly be
            // checking the types of values, not the individual values in most situations
            int calculatedHashCode = 0;
            if (theValue == null)
            {
                // For null values, collection items and whole values are all combined by XOR, so a
                // collection holding the same item twice hashes the same as an empty one: x ^ x is
                // 0.
                calculatedHashCode = 16777215;
            }
            else if (!(typeof(string).IsAssignableFrom(theValue.GetType()))
                && typeof(IEnumerable).IsAssignableFrom(theValue.GetType()))
            {
                IEnumerable list = (IEnumerable)theValue;
                foreach (object value in list)
                {
                    // treat nulls in collections as 16777215, a number I've chosen at random
                    if (value == null)
                    {
                        calculatedHashCode ^= 16777215;
                    }
                    else
                    {
                        // combine hashcode operations
                        calculatedHashCode ^= value.GetHashCode();
                    }
                }
            }
            else
            {
                calculatedHashCode ^= theValue.GetHashCode();
            }

            return calculatedHashCode;
        }

        /// <summary>
        /// Returns the hashcode for the event args instance
        /// </summary>
        /// <returns>Hashcode for event</returns>
        public override int GetHashCode()
        {
            // this hash shouldn't be relied on to be stable, and it won't necessarily get values
            // that are unique for eveery set of values. E.g. it might generate the same hash for
            // pairs of Microsoft.Win32 and Obrotro.ICA, because it combines hashes using XOR
            // approach        
            int calculatedHashCode = this.GetType().GetHashCode();
            foreach (KeyValuePair<string, object> pair in this.paramValues)
            {
                // extend the hash using this pair
                calculatedHashCode ^= pair.Key.GetHashCode();

                // calculate the hashcode for the value of the pair
                calculatedHashCode ^= calculateHashcodeForObject(pair.Value);
            }

            return calculatedHashCode;
        }

        /// <summary>
        /// Returns a string representing the instance, mainly used for debugging purposes
        /// </summary>
        /// <returns>The string</returns>
        public override string ToString()
        {
            return string.Format(CultureInfo.CurrentCulture, "{0}[{1}]", this.GetType().ToString(), this.ParameterString());
        }

        /// <summary>
        /// Returns a string of name/value pairs created from the parameters of the 
        /// event instance.
        /// </summary>
        /// <returns>the string</returns>
        private StringBuilder ParameterString()
        {
            StringBuilder sb = new StringBuilder();
            bool firstParam = true;
            foreach (string key in this.paramValues.Keys)
            {
                if (firstParam)
                {
                    firstParam = false;
                }
                else
                {
                    sb.Append(",");
                }

                object value = this.paramValues[key];
                // Values are formatted with the current culture and not escaped, so a quote inside
                // a value is not escaped in the output.
                sb.AppendFormat("{0}=\"{1}\"", key, value);
            }

            return sb;
        }
    }
}
