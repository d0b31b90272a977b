using System;

namespace Domino
{
    /// <summary>
    /// Carries the finished IAsyncResult to OperationCompleted handlers so they can end the
    /// operation.
    /// </summary>
    class OperationCompletedEventArgs : EventArgs
    {
        private IAsyncResult asyncResult;
        /// <summary>
        /// Gets or sets which token has been completed.
        /// </summary>
        public IAsyncResult AsyncResult
        {
            get { return asyncResult; }
            set { asyncResult = value; }
        }


        public OperationCompletedEventArgs(IAsyncResult asyncResult)
        {
            this.asyncResult = asyncResult;
        }
    }
}
