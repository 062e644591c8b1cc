/*
 * Bundles a channel command with an ICALibAPI reference, an arbitrary object and a dedicated wait
 * handle.
 */
using System;
using Obrotro.Utils.Win32;
using Obrotro.Utils.Diagnostics;
using Obrotro.Portica.FiniteStateMachine;
using Obrotro.Portica.Sdk;
using Obrotro.Portica.ICA;

namespace Obrotro.Portica
{
    class ICACommand
    {
        private ICA_CHANNEL_COMMAND command;
        private ICALibAPI fp;
        private Object o;
        private CtxWaitHandle thEvent;

        public ICACommand()
        { }
        /// <summary>
        /// Creates a fresh CtxWaitHandle for each command; the parameterless constructor leaves
        /// every field null or zero.
        /// </summary>
        public ICACommand(ICA_CHANNEL_COMMAND _command, ICALibAPI _fp, Object _o)
        {
            command = _command;
            fp = _fp;
            o = _o;
            thEvent = new CtxWaitHandle();
        }
    }
}
