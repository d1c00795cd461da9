/*
 * Defines three serializable exceptions that carry the details of a failed service call. One holds
 * the method's error code, message, detail and endpoint; another holds client and service times
 * when the clock skew is too large; the third captures an HTTP request and its response. Each type
 * has a GetObjectData and a matching (SerializationInfo, StreamingContext) constructor that use
 * the same field-name constants, so the two sides must change together. Message is overridden to
 * build readable text from the stored values.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using static Valnovan.Util;

namespace Valnovan {
    /// <summary>
    /// Raised for an error the service reports for a method call, keeping the service's numeric
    /// code, message, optional detail and the endpoint that was called.
    /// </summary>
    [ Serializable ]
    internal class ValnovanMethodFailedException : Exception, ISerializable {
        public ulong methodErrorCode { get; private set; }
        public string methodErrorMessage { get; private set; }
        public string methodErrorDetail { get; private set; }
        public Uri endpoint { get; private set; }
        public string methodName {
            get {
                // A path ending in a slash keeps that slash in its last segment, so the path
                // /a/b/check/ gives "check/", which is trimmed to "check". The endpoint must be
                // set, since a null endpoint gives a NullReferenceException here.
                var methodName = this.endpoint.Segments [ this.endpoint.Segments.Length - 1 ];
                methodName = methodName.Trim ( new char [ ] { '/' }  );
                return methodName;
            }
        }

        /// <summary>
        /// The serialization constructor reads by these names exactly as GetObjectData writes them,
        /// so renaming one stops older serialized data from reading back.
        /// </summary>
        private const string FieldName_MethodErrorCode = "ValnovanMethodErrorCode";
        private const string FieldName_MethodErrorMessage = "ValnovanMethodErrorMessage";
        private const string FieldName_MethodErrorDetail = "ValnovanMethodErrorDetail";
        private const string FieldName_Endpoint = "ValnovanEndpoint";

        /// <summary>
        /// A null or whitespace detail gives the short form, "Error 40002 occurred calling endpoint
        /// …:  message"; otherwise ".  Detail:  …" is appended.
        /// </summary>
        public override string Message {
            get {
                if  ( string.IsNullOrWhiteSpace ( this.methodErrorDetail )  ) {
                    return string.Format ( "Error {0} occurred calling endpoint {1}:  {2}", this.methodErrorCode, this.endpoint, this.methodErrorMessage );
                }
                return string.Format ( "Error {0} occurred calling endpoint {1}:  {2}.  Detail:  {3}", this.methodErrorCode, this.endpoint, this.methodErrorMessage, this.methodErrorDetail );
            }
        }

        public ValnovanMethodFailedException ( ulong newMethodErrorCode, string newMethodErrorMessage, string newMethodErrorDetail, Uri newEndpoint )
        :   base ( ) {
            this.methodErrorCode = newMethodErrorCode;
            this.methodErrorMessage = newMethodErrorMessage;
            this.methodErrorDetail = newMethodErrorDetail;
            this.endpoint = newEndpoint;
        }


        /// <summary>
        /// Copies only the four service values, so the new exception has its own stack trace and no
        /// inner exception.
        /// </summary>
        public ValnovanMethodFailedException ( ValnovanMethodFailedException sourceException ) {
            this.methodErrorCode = sourceException.methodErrorCode;
            this.methodErrorMessage = sourceException.methodErrorMessage;
            this.methodErrorDetail = sourceException.methodErrorDetail;
            this.endpoint = sourceException.endpoint;
        }


        public ValnovanMethodFailedException ( )
        :   base ( ) {
        }
        

        /// <summary>
        /// Reads the four values by the same names GetObjectData uses, rebuilding the endpoint from
        /// its string with new Uri. The base constructor is called without the SerializationInfo.
        /// </summary>
        public ValnovanMethodFailedException ( SerializationInfo sourceInfo, StreamingContext context )
        :   base ( ) {
            this.methodErrorCode = sourceInfo.GetUInt64 ( FieldName_MethodErrorCode );
            this.methodErrorMessage = sourceInfo.GetString ( FieldName_MethodErrorMessage );
            this.methodErrorDetail = sourceInfo.GetString ( FieldName_MethodErrorDetail );
            this.endpoint = new Uri ( sourceInfo.GetString ( FieldName_Endpoint ) );
        }


        /// <summary>
        /// As an explicit interface implementation, this is reached only through an ISerializable
        /// reference, as formatters do.
        /// </summary>
        void ISerializable.GetObjectData ( SerializationInfo targetInfo, StreamingContext context ) {
            targetInfo.AddValue ( FieldName_MethodErrorCode, this.methodErrorCode );
            targetInfo.AddValue ( FieldName_MethodErrorMessage, this.methodErrorMessage );
            targetInfo.AddValue ( FieldName_MethodErrorDetail, this.methodErrorDetail );
            targetInfo.AddValue ( FieldName_Endpoint, this.endpoint );
        }
    }


    /// <summary>
    /// Raised when the client clock differs too much from the service clock; it keeps the three
    /// times and the skew between two of them.
    /// </summary>
    [ Serializable ]
    internal class TimeSynchronizationException : Exception, ISerializable {

        public DateTime clientTime { get; private set; }
        public DateTime serviceTimeAtClientTime { get; private set; }
        public DateTime serviceTimeInResponse { get; private set; }
        public TimeSpan differential { get; private set; }

        private const string FieldName_Differential =                 "ValnovanTimeSynchronizationException_Differential";
        private const string FieldName_ClientUtcTime =                "ValnovanTimeSynchronizationException_ClientUtcTime";
        private const string FieldName_ServiceTimeAtClientTime =      "ValnovanTimeSynchronizationException_ServiceTimeAtSend";
        private const string FieldName_ServiceTimeInResponse =        "ValnovanTimeSynchronizationException_ServiceTimeInResponse";

        public override string Message {
            get {
                // This TimeSpan text is the one kept when the skew is one day or more.
                var message = string.Format ( "Local time is too different from Valnovan time to use Valnovan services.  The time differential is {0}.", this.differential );
                // Shorter spans are shown in coarser units. Ranges are checked against the size of
                // the skew, so a negative skew is shown in the same units, with negative parts.
                // At one day or more the plain TimeSpan text from above is kept. Milliseconds are
                // padded, so 5 seconds 7 ms prints as "5.007 seconds".
                if (  this.differential.Duration ( ).TotalSeconds < 60  ) {
                    message = string.Format ( "Local time is too different from Valnovan time to use Valnovan services.  The time differential is {0}.{1:000} seconds.", this.differential.Seconds, Math.Abs ( this.differential.Milliseconds ) );
                } else if (  this.differential.Duration ( ).TotalMinutes < 60  ) {
                    // For a skew of -90.5 seconds, Duration is 90.5 s and TotalMinutes is about
                    // 1.51, so this branch runs. Minutes -1, Seconds -30 and the absolute
                    // Milliseconds 500 give "-1 minutes, -30.500 seconds".
                    message = string.Format ( "Local time is too different from Valnovan time to use Valnovan services.  The time differential is {0} minutes, {1}.{2:000} seconds.", this.differential.Minutes, this.differential.Seconds, Math.Abs ( this.differential.Milliseconds ) );
                } else if (  this.differential.Duration ( ).TotalDays < 1  ) {
                    message =  string.Format ( "Local time is too different from Valnovan time to use Valnovan services.  The time differential is {0} hours, {1} minutes, {2}.{3:000} seconds.", this.differential.Hours, this.differential.Minutes, this.differential.Seconds, Math.Abs ( this.differential.Milliseconds ) );
                }
                // The three raw times are appended after every form of the skew text.
                return string.Format ( "{0}  Client UTC time was {1}, service UTC time at client time was {2}, and service time in response was {3}.", message, this.clientTime, this.serviceTimeAtClientTime, this.serviceTimeInResponse );
            }
        }

        /// <summary>
        /// The skew is serviceTimeAtClientTime minus clientTime, so it is positive when the service
        /// is ahead. For a client time of 10:00:00 and a service time of 10:05:00 it is +5 minutes.
        /// serviceTimeInResponse is stored but plays no part in the skew.
        /// </summary>
        public TimeSynchronizationException ( DateTime newClientTime, DateTime newServiceTimeAtClientTime, DateTime newServiceTimeInResponse ) {
            this.clientTime = newClientTime;
            this.serviceTimeAtClientTime = newServiceTimeAtClientTime;
            this.serviceTimeInResponse = newServiceTimeInResponse;
            this.differential = newServiceTimeAtClientTime.Subtract ( this.clientTime );
        }
        
        public TimeSynchronizationException ( )
        :   base ( ) {
        }
        

        /// <summary>
        /// Restores the three times and the skew under the names GetObjectData writes.
        /// </summary>
        public TimeSynchronizationException ( SerializationInfo sourceInfo, StreamingContext context )
        :   base ( ) {
            this.clientTime = sourceInfo.GetDateTime ( FieldName_ClientUtcTime);
            this.serviceTimeAtClientTime = sourceInfo.GetDateTime ( FieldName_ServiceTimeAtClientTime );
            this.serviceTimeInResponse = sourceInfo.GetDateTime ( FieldName_ServiceTimeInResponse );
            // SerializationInfo has a GetDateTime but no TimeSpan getter, so the skew is read
            // through GetValue and cast.
            this.differential = ( TimeSpan ) sourceInfo.GetValue ( FieldName_Differential, typeof ( TimeSpan ) );
        }


        void ISerializable.GetObjectData ( SerializationInfo targetInfo, StreamingContext context ) {
            targetInfo.AddValue ( FieldName_ClientUtcTime, this.clientTime );
            targetInfo.AddValue ( FieldName_ServiceTimeAtClientTime, this.serviceTimeAtClientTime );
            targetInfo.AddValue ( FieldName_ServiceTimeInResponse, this.serviceTimeInResponse );
            targetInfo.AddValue ( FieldName_Differential, this.differential );
        }
    }


    /// <summary>
    /// Captures one HTTP exchange as an exception: the request URL, method and body, and the
    /// response status, description and body, each body also decoded to text when an encoding is
    /// known.
    /// </summary>
    [ Serializable ]
    internal class WebMethodFailure : Exception, ISerializable {
        private const string FieldName_requestUrl = "requestUrl";
        public Uri requestUrl { get; private set; }

        private const string FieldName_requestMethod = "requestMethod";
        public string requestMethod { get; private set; }

        private const string FieldName_requestPayload = "requestPayload";
        public byte [ ] requestPayload { get; private set; }

        private const string FieldName_requestTextEncoding = "requestTextEncoding";
        public Encoding requestTextEncoding { get; private set; }

        private const string FieldName_requestText = "requestText";
        public string requestText { get; private set; }

        private const string FieldName_responseServerStatusCode = "responseServerStatusCode";
        public HttpStatusCode responseServerStatusCode { get; private set; }

        private const string FieldName_responseServerStatusCodeDescription = "responseServerStatusCodeDescription";
        public string responseServerStatusCodeDescription { get; private set; }

        private const string FieldName_responsePayload = "responsePayload";
        public byte [ ] responsePayload { get; private set; }

        private const string FieldName_responseTextEncoding = "responseTextEncoding";
        public Encoding responseTextEncoding { get; private set; }

        private const string FieldName_responseText = "responseText";
        public string responseText { get; private set; }


        public WebMethodFailure ( ) {
        }


        /// <summary>
        /// Needs a request that has been built and sent. The request side is read first, then
        /// GetResponse is called for the status and body. A request stream that cannot seek or is
        /// empty leaves requestPayload and requestText null, and a null requestEncoding leaves
        /// requestText null.
        /// </summary>
        public WebMethodFailure ( HttpWebRequest requestSent, Encoding requestEncoding ) {
            this.requestUrl = requestSent.RequestUri;
            this.requestMethod = requestSent.Method;
            this.requestTextEncoding = requestEncoding;
            // GetRequestStream on a request that has already been sent may throw. A network
            // stream neither reports its Length nor seeks, so only a seekable stream is captured.
            var requestStream = requestSent.GetRequestStream ( );
            if (  requestStream.CanSeek && requestStream.Length > 0  ) {
                requestStream.Seek ( 0, SeekOrigin.Begin );
                // The buffer is sized from the stream's Length, which is why only seekable streams
                // are read.
                this.requestPayload = new byte [ requestStream.Length ];
                requestStream.Read ( this.requestPayload, 0, this.requestPayload.Length );
                if (  requestEncoding != null && requestStream.Length > 0  ) {
                    this.requestText = requestEncoding.GetString ( this.requestPayload );
                }
            }

            var webResponse = ( HttpWebResponse ) requestSent.GetResponse ( );
            this.responseServerStatusCode = webResponse.StatusCode;
            this.responseServerStatusCodeDescription = webResponse.StatusDescription;
            // The charset comes from the Content-Type header (ContentEncoding is the content coding,
            // such as gzip); without one the text is read as UTF-8, as the service sends it.
            this.responseTextEncoding = Encoding.GetEncoding ( string.IsNullOrEmpty ( webResponse.CharacterSet ) ? Encoding.UTF8.WebName : webResponse.CharacterSet );
            // A network stream has no Length, so the body is copied into memory first.
            var responseStream = new MemoryStream ( );
            webResponse.GetResponseStream ( ).CopyTo ( responseStream );
            // An empty response body leaves responsePayload and responseText null.
            if (  responseStream.Length > 0  ) {
                responseStream.Seek ( 0, SeekOrigin.Begin );
                this.responsePayload = new byte [ responseStream.Length ];
                responseStream.Read ( this.responsePayload, 0, this.responsePayload.Length );
                this.responseText = this.responseTextEncoding.GetString ( this.responsePayload );
            }
        }


        /// <summary>
        /// Reverses GetObjectData: encodings come back from their saved WebName through
        /// Encoding.GetEncoding, and the status code is read as an Int32 and cast back to
        /// HttpStatusCode.
        /// </summary>
        public WebMethodFailure ( SerializationInfo sourceInfo, StreamingContext context ) {
            this.requestUrl = new Uri ( sourceInfo.GetString ( WebMethodFailure.FieldName_requestUrl ) );
            this.requestMethod = sourceInfo.GetString ( WebMethodFailure.FieldName_requestMethod );

            this.requestPayload = ( byte [ ] ) sourceInfo.GetValue (  WebMethodFailure.FieldName_requestPayload, typeof ( byte [ ] )  );
            this.requestTextEncoding = Encoding.GetEncoding ( sourceInfo.GetString (  WebMethodFailure.FieldName_requestTextEncoding )  );
            this.requestText = sourceInfo.GetString ( WebMethodFailure.FieldName_requestText );

            this.responseServerStatusCode = ( HttpStatusCode ) sourceInfo.GetInt32 ( WebMethodFailure.FieldName_responseServerStatusCode );
            this.responseServerStatusCodeDescription = sourceInfo.GetString ( WebMethodFailure.FieldName_responseServerStatusCodeDescription );

            this.responsePayload = ( byte [ ] ) sourceInfo.GetValue ( WebMethodFailure.FieldName_responsePayload, typeof ( byte [ ] ) );
            this.responseTextEncoding = Encoding.GetEncoding ( sourceInfo.GetString ( WebMethodFailure.FieldName_responseTextEncoding ) );
            this.responseText = sourceInfo.GetString ( WebMethodFailure.FieldName_responseText );
        }


        void ISerializable.GetObjectData ( SerializationInfo targetInfo, StreamingContext context ) {
            targetInfo.AddValue ( WebMethodFailure.FieldName_requestUrl, this.requestUrl );
            targetInfo.AddValue ( WebMethodFailure.FieldName_requestMethod, this.requestMethod );

            targetInfo.AddValue ( WebMethodFailure.FieldName_requestPayload, this.requestPayload );
            // Saved by WebName, the name that GetEncoding reads back; a null encoding throws here.
            targetInfo.AddValue ( WebMethodFailure.FieldName_requestTextEncoding, this.requestTextEncoding.WebName );
            targetInfo.AddValue ( WebMethodFailure.FieldName_requestText, this.requestText );

            // The HttpStatusCode is added as the enum value, which the constructor reads back with
            // GetInt32.
            targetInfo.AddValue ( WebMethodFailure.FieldName_responseServerStatusCode, this.responseServerStatusCode );
            targetInfo.AddValue ( WebMethodFailure.FieldName_responseServerStatusCodeDescription, this.responseServerStatusCodeDescription );

            targetInfo.AddValue ( WebMethodFailure.FieldName_responsePayload, this.responsePayload );
            targetInfo.AddValue ( WebMethodFailure.FieldName_responseTextEncoding, this.responseTextEncoding.WebName );
            targetInfo.AddValue ( WebMethodFailure.FieldName_responseText, this.responseText );
        }
    }
}
