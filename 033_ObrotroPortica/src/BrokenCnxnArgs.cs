/*
 * Event arguments that carry the BROKENCLASS reason a connection broke, fixed at construction and
 * readable through Reason.
 */
using System;
using Obrotro.Portica.ICA;

namespace Obrotro.Portica
{
    class BrokenCnxnArgs : EventArgs
    {
        private BROKENCLASS m_reason;

        public BrokenCnxnArgs(BROKENCLASS reason)
        {
            this.m_reason = reason;
        }

        public Obrotro.Portica.ICA.BROKENCLASS Reason
        {
            get { return m_reason; }
        }
    }
}
