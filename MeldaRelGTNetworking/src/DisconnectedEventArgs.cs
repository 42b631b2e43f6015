/*
 * Carries the details of a dropped connection to event handlers: a message, the exception behind
 * it, and whether the disconnect was expected. Handlers adjust the retry policy through the
 * settable properties. Retry starts on for unexpected disconnects, but CanRetry reports true only
 * once a positive count and a positive timeout are also set.
 */
using System;

namespace MeldaRel.GTNetworking
{
    public class DisconnectedEventArgs : EventArgs
    {
        private readonly string      message;
        private readonly Exception   innerException;
        private readonly bool        expected;
        private          bool        retry;
        private          int         retryCount;
        private          int         retryTimeoutMillis;

        public DisconnectedEventArgs( string message, Exception innerException, bool expected )
        {
            this.message  = message;
            this.innerException = innerException;
            this.expected = expected;

            // Count and timeout start at zero, so CanRetry stays false until a handler sets both,
            // even when Retry is already true.
            this.retry    = !expected;
            this.retryCount = 0;
            this.retryTimeoutMillis = 0;
        }

        public string Message
        {
            get{ return this.message; }
        }

        public Exception InnerException
        {
            get{ return this.innerException; }
        }

        public bool Retry
        {
            get{ return this.retry; }
            set{ this.retry = value; }
        }
        
        public bool CanRetry
        {
            // Timeout.Infinite is -1, so an infinite timeout makes this false. For example, Retry
            // true, RetryCount 3 and RetryTimeout 500 give true, but RetryTimeout -1 gives false.
            get{ return this.retry && this.retryTimeoutMillis > 0 && this.retryCount > 0; }
        }

        public bool Expected
        {
            get{ return this.expected; }
        }
        
        public int RetryCount
        {
            get{ return this.retryCount; }
            set
            {
                // Zero is accepted, which leaves CanRetry false.
                if( value < 0 )
                {
                    throw new ArgumentOutOfRangeException( "value", value, "Property must be greater than or equal to zero." );
                }
                this.retryCount = value;
            }
        }

        public int RetryTimeout
        {
            get{ return this.retryTimeoutMillis; }
            set
            {
                // Any negative value other than Timeout.Infinite (-1) throws.
                if( (value != System.Threading.Timeout.Infinite) && (value < 0) )
                {
                    throw new ArgumentOutOfRangeException( "value", value, "Property must be greater than or equal to zero, or be the value of the Timeout.Infinite property." );
                }

                this.retryTimeoutMillis = value;
            }
        }

        public override string ToString()
        {
            // A null inner exception formats as an empty string.
            return string.Format( "{0}: {1}, Inner Exception: {2}, Expected: {3}", 
                                  "DisconnectedEventArgs",
                                  this.message,
                                  this.innerException,
                                  this.expected );
        }

    } //class DisconnectedEventArgs
}
