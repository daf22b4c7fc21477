using System;

namespace Coroutines
{
    /// <summary>
    /// Base class for deterministic cleanup, where Dispose runs managed then native cleanup and the
    /// finalizer runs only the native part.
    /// </summary>
    public abstract class Disposable : IDisposable
    {
        /// <summary>
        /// Called when resources are to be manually released.
        /// Dispose the list of IDisposable objects here.
        /// </summary>
        protected abstract void CleanUpManagedResources();

        /// <summary>
        /// Called when cleaning up native resources, and when the object is being
        /// cleaned up by the garbage collector (this is non-deterministic.) this is a resort
        /// in case the object is deleted without a call to Dispose.
        ///
        /// *********Do not reference managed resources in this method.*********
        ///
        /// If the object is being cleaned up by the CLR, the object's managed resources will
        /// have been cleaned up, and the object will have been garbage collected.
        /// </summary>
        protected abstract void CleanUpNativeResources();

        protected Disposable() { }

        /// <summary>
        /// Runs only when Dispose was never called, since Dispose suppresses finalization.
        /// </summary>
        ~Disposable()
        {
            CleanUpNativeResources();
        }

        /// <summary>
        /// Call to manually clean deterministically up.
        /// </summary>
        public void Dispose()
        {
            CleanUpManagedResources();
            CleanUpNativeResources();

            // Tell the CLR not to call the finalizer because we've just cleaned up.
            GC.SuppressFinalize(this);
        }
    }
}
