/*
 * Hands out retry timeouts that start at a random value between two bounds and double on each call
 * until a cap is reached. The constructor checks and stores the bounds and the cap, then calls
 * Reset to pick the starting value. NextRetryTimeout returns the current value and doubles it for
 * the next call, and Reset starts a fresh sequence. Both methods lock the same object, so
 * concurrent callers advance one shared sequence.
 */
using System;

namespace Obrotro.Fenvavel.DorraZo
{
    public class SimpleBinaryExponentialRetryAlgorithm : IRetryAlgorithm
    {
        /// <summary>
        /// Constructor. 
        /// </summary>
        /// <param name="startValueLowerBound">Initial base value will be randomly selected from [startValueLowerBound, startValueUpperBound].
        /// Must be positive</param>
        /// <param name="startValueUpperBound">See above. Must be >= startValueLowerBound</param>
        /// <param name="maxRetryInterval">Maximum base value</param>
        public SimpleBinaryExponentialRetryAlgorithm(int startValueLowerBound, int startValueUpperBound, int maxRetryInterval)
        {
            if (0 >= startValueLowerBound)
            {
                throw new ArgumentOutOfRangeException("startValueLowerBound", "startValueLowerBound must be positive");
            }
            if (startValueLowerBound > startValueUpperBound)
            {
                throw new ArgumentOutOfRangeException("startValueUpperBound", "startValueUpperBound must be >= startValueLowerBound");
            }
            // A zero maximum always fails here because the upper bound is positive, so only a
            // negative maximum reaches the uncapped branch below.
            if (maxRetryInterval >= 0 && startValueUpperBound > maxRetryInterval)
            {
                throw new ArgumentOutOfRangeException("maxRetryInterval", "maxRetryInterval must be >= startValueUpperBound or negative");
            }

            // A negative maximum means no cap other than Int32.MaxValue.
            if (maxRetryInterval <= 0)
            {
                m_maximum = Int32.MaxValue;
            }
            else
            {
                m_maximum = maxRetryInterval;
            }
            m_startValueLowerBound = startValueLowerBound;
            m_startValueUpperBound = startValueUpperBound;

            m_random = new Random();
            m_stateSync = new Object();
            // Reset runs last because it reads the random generator and both bounds assigned
            // above.
            Reset();
        }

        #region IRetryAlgorithm Members

        public int NextRetryTimeout(object state)
        {
            lock (m_stateSync)
            {
                int retVal = m_base;
                // BigMul gives a 64-bit product, so doubling near Int32.MaxValue is compared
                // without overflow. With base 1500 and cap 5000, calls return 1500, then 3000,
                // then 5000 repeatedly, since 6000 exceeds the cap.
                if (Math.BigMul(m_base, 2) <= m_maximum)
                {
                    //Only double if we won't go over int.MaxValue or max
                    m_base *= 2;
                }
                else
                {
                    m_base = m_maximum;
                }
                return retVal;
            }
        }

        public void Reset()
        {
            lock (m_stateSync)
            {
                //Watch out for int.MaxValue boundary conditions
                if (m_startValueUpperBound == Int32.MaxValue)
                {
                    // Next excludes its upper argument and adding one would overflow, so in this
                    // case Int32.MaxValue itself is never chosen.
                    m_base = m_random.Next(m_startValueLowerBound, Int32.MaxValue);
                }
                else
                {
                    // Adding one makes the upper bound inclusive.
                    m_base = m_random.Next(m_startValueLowerBound, m_startValueUpperBound + 1);
                }
            }
        }

        #endregion

        private Random m_random;
        private Object m_stateSync;
        private int m_base; // Random value
        private int m_maximum; // Upper bound
        private int m_startValueLowerBound;
        private int m_startValueUpperBound;
    }
}
