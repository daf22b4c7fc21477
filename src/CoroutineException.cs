/*
 * Wraps failures from coroutine steps, wait conditions and finalizers; built internally.
 */
using System;

namespace Coroutines
{
    public class CoroutineException : Exception
    {
        internal CoroutineException(string message)
            : base(message)
        {
        }
    }
}
