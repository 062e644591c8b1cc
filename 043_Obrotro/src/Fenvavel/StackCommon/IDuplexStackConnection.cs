/*
 * Contract for a disposable connection that exposes a typed service proxy, with Open and Close.
 */
using System;

namespace Obrotro.Fenvavel.StackCommon
{
    public interface IDuplexStackConnection<TServiceInterface, TCallbackInterface> : IDisposable
    {
        TServiceInterface Proxy { get; }

        void Open();

        void Close();
    }
}
