/*
 * Ties a native handle to the delegate that closes it, so derived types release it through Dispose
 * or the finalizer. The handle comes from the constructor or from one later SetHandle call.
 * Dispose closes it at most once and zeroes it.
 */
using System;
using System.Runtime.CompilerServices;
namespace ic4
{
    public abstract class HandleObject : IDisposable
    {
        /// <summary>
        /// Zero means never set or already closed, and both cases throw.
        /// </summary>
        internal nint Handle => _handle == IntPtr.Zero ? throw new ObjectDisposedException(GetType().FullName) : _handle;
        internal void SetHandle(nint handle)
        {
            // Overwriting a live handle would drop it without closing it.
            if (_handle != IntPtr.Zero)
            {
                throw new InvalidOperationException("Internal error: Should not call SetHandle with a handle already set");
            }
            _handle = handle;
        }
        internal bool IsValidHandle => _handle != IntPtr.Zero;
        private Action<nint> CloseHandleFunc { get; set; }
        private nint _handle = IntPtr.Zero;
        internal HandleObject(Action<nint> closeHandleFunc)
        {
            CloseHandleFunc = closeHandleFunc;
        }
        internal HandleObject(nint handle, Action<nint> closeHandleFunc)
        {
            _handle = handle;
            CloseHandleFunc = closeHandleFunc;
        }
        #region IDisposable Support
        private bool disposedValue = false;
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // A handle that was never set is skipped, so the close delegate never receives
                // zero.
                if (_handle != IntPtr.Zero)
                {
                    CloseHandleFunc(_handle);
                    _handle = IntPtr.Zero;
                }

                disposedValue = true;
            }
        }
        ~HandleObject()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            // The handle is already released, so the finalizer would have nothing to do.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
