using System;

namespace SharpEDFlib
{
    /// <summary>
    /// Base of the classes that hold a file or a native handle. Dispose runs the managed and the
    /// unmanaged clean-up hooks once; every public member of a derived class calls
    /// ThrowIfDisposed first.
    /// </summary>
    public abstract class DisposableObject : IDisposable
    {
        private bool disposed_;

        ~DisposableObject()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void ThrowIfDisposed()
        {
            if (disposed_)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        /// <summary>
        /// Releases managed resources such as streams. Runs only from Dispose, not from the
        /// finalizer.
        /// </summary>
        protected virtual void DisposeManaged()
        {
        }

        /// <summary>
        /// Releases native resources such as EDFlib handles.
        /// </summary>
        protected virtual void DisposeUnmanaged()
        {
        }

        private void Dispose(bool disposing)
        {
            if (disposed_)
            {
                return;
            }

            disposed_ = true;
            if (disposing)
            {
                DisposeManaged();
            }

            DisposeUnmanaged();
        }
    }
}
