/*
 * Carries an operation's outcome: an error, a cancellation flag and, in the generic form, a value.
 */
using System;
using static Valnovan.Util;

namespace Valnovan {
    internal class Result<T> : Result {
        public T result;
    }
	
    internal class Result {
        public Exception error;
        public bool cancelled;

        /// <summary>
        /// True only when there is no error and the operation was not cancelled.
        /// </summary>
        public bool succeeded {
            get { return this.error == null && !this.cancelled; }
        }
    }
}
