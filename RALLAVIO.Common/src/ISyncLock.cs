/*
 * Declares a disposable lock contract with Acquire overloads taking nothing, an int or a TimeSpan,
 * plus Release.
 */
using System;

namespace RALLAVIO.Common
{
    public interface ISyncLock : IDisposable
    {
        void Acquire ();
        void Acquire ( int nTimeoutMsec );
        void Acquire ( TimeSpan timeout );
        void Release ();
    }
}
