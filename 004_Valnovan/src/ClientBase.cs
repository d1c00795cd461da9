using System;
using System.Text;
using System.Linq;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web;
using System.Threading;
using System.Runtime.Serialization;
using System.Globalization;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace Valnovan
{
	internal abstract class ClientBase<ConfigType> : IDisposable
		where ConfigType : ClientBaseConfiguration
	{

		protected const String ContentTypeJson = "application/json";
		protected const String ContentTypeJsonUtf8 = "application/json; charset=utf-8";
		protected const String ContentTypeFormUrlEncoded = "application/x-www-form-urlencoded";
		protected const String ValnovanDateHeaderName = "X-Valnovan-Date";

		protected const uint NoTimeoutOverride = uint.MaxValue;

		private bool valnovanTimeOffsetInitialized;
		private TimeSpan valnovanTimeOffset;
		private DateTime valnovanTimeOffsetWhenCalculated;

		public ConfigType configuration { get; private set; }
		public bool lastCallCancelled { get; set; }
		public IPAddress clientIpAddress { get; private set; }

		[DataContract]
		protected internal enum ValnovanWebMethod
		{
			[EnumMember]
			Get,
			[EnumMember]
			Post,
		}


		// Item to store state between asynchronous HTTP requests
		private class AsynchronousRequestReader
		{

			// Receives an HTTP server request ready to be transmitted and performs asynchronous reading
			// of the server response
			public AsynchronousRequestReader(HttpWebRequest newServerRequest, Int32 newReadBufferSize, Byte[] newSerializedParametersUtf8, WaitHandle newCancellationEvent, SecurityProtocolType newOriginalSecurityProtocols, Boolean newGetClientIpAddress)
			{
				serverRequest = newServerRequest;
				serializedParametersUtf8 = newSerializedParametersUtf8;
				blockReadBuffer = new Byte[newReadBufferSize];
				responseAccumulator = new MemoryStream();
				responseDone = new ManualResetEvent(false);
				cancellationEvent = newCancellationEvent;
				originalSecurityProtocols = newOriginalSecurityProtocols;
				getClientIpAddress = newGetClientIpAddress;
			}

			// Attributes
			public HttpWebRequest serverRequest { get; private set; }
			public HttpWebResponse serverResponse { get; set; }
			public Stream responseAccumulator { get; private set; }
			public Exception failureException { get; set; }
			public IPAddress clientIpAddress { get; private set; }
			public Boolean getClientIpAddress { get; private set; }


			// Start transmitting the HTTP request; when complete, asynchronously receive the reply. When done, signal the class to wake up
			public void StartRequest()
			{
				try {
					if (serverRequest.Method.Equals("POST", StringComparison.CurrentCultureIgnoreCase)) {
						serverRequest.ContentLength = serializedParametersUtf8.Length;
						serverRequest.BeginGetRequestStream(RequestHandler, null);
					} else if (serverRequest.Method.Equals("GET", StringComparison.CurrentCultureIgnoreCase)) {
						serverRequest.BeginGetResponse(ResponseHandler, null);
					} else {
						throw new InvalidOperationException("AsynchronousRequestReader supports only GET or POST requests");
					}
				} catch (Exception currException) {
					Util.Logger.globalLogger.WriteException(currException);
					// If starting the request fails, the waiter is woken at once with the failure.
					failureException = currException;
					responseDone.Set();
				}
			}


			// Block the current thread until the asynchronous HTTP operation completes
			public WaitCompleteReason WaitForCompletion(Int32 timeout)
			{
				List<WaitHandle> eventList;
				Int32 firstEventSignaled;

				eventList = new List<WaitHandle>();

				eventList.Add(responseDone);

				if (cancellationEvent != null) {
					eventList.Add(cancellationEvent);
				}

				// Index 0 is always responseDone. WaitAny returns the lowest signalled index, so a
				// completed request wins over a cancellation that arrives at the same moment.
				firstEventSignaled = WaitHandle.WaitAny(eventList.ToArray(), timeout);
				if (firstEventSignaled == 0) {
					return WaitCompleteReason.RequestDone;
				} else if ((cancellationEvent != null) && (firstEventSignaled == 1)) {
					return WaitCompleteReason.Cancelled;
				} else {
					return WaitCompleteReason.TimeOut;
				}
			}


			//  Internal methods and data
			public enum WaitCompleteReason
			{
				RequestDone,
				Cancelled,
				TimeOut
			}

			// Callback triggered when request has been submitted and reply can be received
			private void RequestHandler(IAsyncResult requestResult)
			{
				try {

					serverRequest.EndGetRequestStream(requestResult);

					// Restore original security protocols after GetRequestStream has sent the request.
					ServicePointManager.SecurityProtocol = originalSecurityProtocols;

					if (serializedParametersUtf8 != null) {
						serverRequest.GetRequestStream().Write(serializedParametersUtf8, 0, serializedParametersUtf8.Length);
					}
					serverRequest.GetRequestStream().Close();

					if (!IsCancelled()) {
						serverRequest.BeginGetResponse(ResponseHandler, null);
					}

				} catch (Exception currException) {

					StoreExceptionIfNotCancellation(currException);

				}
			}

			// Called when the reply is ready to be read
			private void ResponseHandler(IAsyncResult currResultResponse)
			{
				try {
					serverResponse = (HttpWebResponse) serverRequest.EndGetResponse(currResultResponse);

					if (getClientIpAddress) {
						clientIpAddress = serverResponse.GetLocalIpAddress();
					}

					if (Util.Logger.globalLogger.enableLogging) {
						if (clientIpAddress == null) {
							clientIpAddress = serverResponse.GetLocalIpAddress();
						}
						String connectionProtocolString = "";
						try {
							SecurityProtocolType connectionProtocol = serverResponse.GetConnectionProtocol();
							connectionProtocolString = $"{connectionProtocol}";
							if (connectionProtocol == SecurityProtocolType.Tls) {
								// This is TLS 1.0
								connectionProtocolString = "TLS 1.0";
							}
							if ((Util.Net.supportsTls11) && (connectionProtocol == Util.Net.tls11Flag)) {
								connectionProtocolString = "TLS 1.1";
							}
							if ((Util.Net.supportsTls12) && (connectionProtocol == Util.Net.tls12Flag)) {
								connectionProtocolString = "TLS 1.2";
							}
						} catch (NullReferenceException) {
							// Handle case where responseStream == null. This will be true in failure cases
							// such as 401 (Unauthorized).
							throw;
						}
						Util.Logger.globalLogger.WriteLine($"Connected using {connectionProtocolString} from {clientIpAddress}");
					}

					if (!IsCancelled()) {
						serverResponse.GetResponseStream().BeginRead(blockReadBuffer, 0, blockReadBuffer.Length, ResponseDataReadHandler, null);
					}

				} catch (Exception currException) {

					StoreExceptionIfNotCancellation(currException);

				}

			}

			// Called repeatedly as response data arrives asynchronously
			private void ResponseDataReadHandler(IAsyncResult currRequestResult)
			{
				try {
					int bytesRead;

					bytesRead = serverResponse.GetResponseStream().EndRead(currRequestResult);

					if (bytesRead > 0) {

						responseAccumulator.Write(blockReadBuffer, 0, bytesRead);

						// Each completed read starts the next one until a zero-byte read marks the
						// end of the stream. A cancellation stops the chain without signalling, so
						// the waiter sees the cancel event instead.
						if (!IsCancelled()) {
							serverResponse.GetResponseStream().BeginRead(blockReadBuffer, 0, blockReadBuffer.Length, ResponseDataReadHandler, null);
						}

					} else {

						// We're done here
						serverResponse.GetResponseStream().Close();
						// Signal the blocked thread that the response has arrived
						responseDone.Set();

					}

				} catch (Exception currException) {

					StoreExceptionIfNotCancellation(currException);

				}
			}

			// Check whether our reply has been cancelled
			private bool IsCancelled()
			{
				Boolean retval = false;
				if (cancellationEvent != null) {
					retval = cancellationEvent.WaitOne(0);
				}
				return retval;
			}

			// Common code to record exception from a failure unless the exception was just a result of IsCancelled
			private void StoreExceptionIfNotCancellation(Exception errorException)
			{

				WebException webException = errorException as WebException;
				Boolean realException = true;

				if (webException != null) {
					// Check for RequestCanceled
					realException = !(webException.Status == WebExceptionStatus.RequestCanceled);
				}

				if (realException) {
					failureException = errorException;
				}

				Util.Logger.globalLogger.WriteException(errorException);

				// The waiter is always signalled, even after cancellation, so WaitForCompletion
				// never waits out the timeout after a failure.
				responseDone.Set();
			}


			// Internal attributes
			private ManualResetEvent responseDone { get; set; }
			private Byte[] serializedParametersUtf8 { get; set; }
			private Byte[] blockReadBuffer { get; set; }
			private SecurityProtocolType originalSecurityProtocols { get; set; }
			private WaitHandle cancellationEvent { get; set; }
		};      // AsynchronousRequestReader


		// Protected methods and data
		internal ClientBase()
		{
			cancellationEvent = new AutoResetEvent(false);
		}

		/// <summary>
		/// A finalizer is declared, but Dispose() does not call GC.SuppressFinalize, so a disposed
		/// instance still runs Dispose(false) during finalization.
		/// </summary>
		~ClientBase()
		{
			Dispose(false);
			GC.SuppressFinalize(this);
		}

		public virtual void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool calledFromDispose)
		{
			configuration = default(ConfigType);
			if (cancellationEvent != null) {
				cancellationEvent.Dispose();
				cancellationEvent = null;
			}
		}

		protected EventWaitHandle cancellationEvent;
		private object valnovanTimeOffsetLock = new object();

		protected void ClientBaseInitialize(ConfigType newConfig)
		{
			// Request must have been configured by the caller
			if (newConfig == null) {
				throw new ArgumentNullException("newConfig");
			}

			// Request configuration cannot already been initialized
			if (string.IsNullOrEmpty(newConfig.apiHostname)) {
				throw new ArgumentException("Invalid configuration parameter", "newConfig.apiHostname");
			}
			if (string.IsNullOrEmpty(newConfig.agentString)) {
				throw new ArgumentException("Invalid configuration parameter", "newConfig.agentString");
			}
			if (string.IsNullOrEmpty(newConfig.integrationId)) {
				throw new ArgumentException("Invalid configuration parameter", "newConfig.integrationId");
			}
			if (string.IsNullOrEmpty(newConfig.integrationSecret)) {
				throw new ArgumentException("Invalid configuration parameter", "newConfig.integrationSecret");
			}

			// Only called once
			if (this.configuration != null) {
				throw new InvalidOperationException("Initialize already called");
			}

			// The configuration is cloned and marked read-only, so later changes by the caller
			// cannot alter the signed requests.
			this.configuration = (ConfigType) newConfig.Clone();
			this.configuration.readOnly = true;
		}


		protected ResultType CallValnovanEndpoint<ResultType>(string endpointPath, ValnovanWebMethod webMethod, out bool cancelled, Dictionary<string, string> parameters = null, Boolean secureCall = true, uint timeoutOverride = NoTimeoutOverride)
		{

			ValnovanResult<ResultType> methodResult = null;

			this.lastCallCancelled = false;
			try {
				using (HttpWebResponse serverResponse = CallValnovanEndpoint(endpointPath, webMethod, parameters, secureCall, timeoutOverride, out cancelled, out Stream jsonInputStream)) {

					using (Stream jsonInputStreamsToClose = jsonInputStream) {
						if (cancelled) {
							return default(ResultType);
						}

						using (Stream jsonInputStreamUnicode = ConvertUtf8ResponseStreamToUnicode(jsonInputStream)) {

							// The body is read in full for the log and then the stream is rewound,
							// so the deserializer starts at the first byte.
							if (jsonInputStreamUnicode.Length > 0) {
								StreamReader srDebug = new StreamReader(jsonInputStreamUnicode, Encoding.Unicode);
								Util.Logger.globalLogger.WriteLine("Raw response received:  {0}", srDebug.ReadToEnd());
								jsonInputStreamUnicode.Seek(0, SeekOrigin.Begin);
							}
							else {
								Util.Logger.globalLogger.WriteLine("No response data received");
							}

							// Translate data to ValnovanResult object
							String uriProtocolToUse = configuration.connectViaHttp ? Uri.UriSchemeHttp : Uri.UriSchemeHttps;

							DataContractJsonSerializer resultParser = new DataContractJsonSerializer(typeof(ValnovanResult<ResultType>));

							// Extract the payload. This may throw an error; if so, and it's not user-cancelled, it almost certainly
							// indicates a transmission error (bad data received). The final section of this method deals with this case.
							Exception deserializationException = Util.DoNothrow(() => methodResult = (ValnovanResult<ResultType>) resultParser.ReadObject(jsonInputStreamUnicode));

							// Did we get a result with properly formatted successful result?
							if ((methodResult != null) && (methodResult.methodSucceeded.Equals("ok", StringComparison.InvariantCultureIgnoreCase))) {
								return methodResult.methodResult;
							} else if ((methodResult != null) && (!methodResult.methodSucceeded.Equals("ok", StringComparison.InvariantCultureIgnoreCase))) {
								UriBuilder endpointUri = new UriBuilder(uriProtocolToUse, configuration.apiHostname, configuration.connectViaPort, endpointPath);
								throw new ValnovanMethodFailedException(methodResult.methodFailureCode, methodResult.methodFailureMessage, methodResult.methodFailureDetailString, endpointUri.Uri);
							} else {
								// The reply did not deserialize as ValnovanResult<ResultType>. The
								// fallback reparses it as the untyped ValnovanResult to recover the
								// server's error fields, and only if that fails reports the local
								// deserialization exception.
								Exception rootCause;

								UriBuilder endpointUri = new UriBuilder(uriProtocolToUse, configuration.apiHostname, configuration.connectViaPort, endpointPath);
								ValnovanMethodFailedException translatedException = TranslateResponseToValnovanException(jsonInputStreamUnicode, endpointUri.Uri, true);
								if (translatedException != null) {
									// We know why it failed. Great!
									rootCause = translatedException;
								} else if (deserializationException != null) {
									// Unknown exception, but at least the caller knows this is a local error
									rootCause = deserializationException;
								} else {
									// Should never happen, but...
									throw new Exception(string.Format("Unexpected deserialization error processing endpoint {0} with response {1}", endpointUri, ConvertUtf8ResponseStreamToString(jsonInputStreamUnicode)));
								}
								Util.RethrowExceptionSameStackTrace(rootCause);
							}
						}
					}
				}
			} finally {
				// The cancellation event is an AutoResetEvent, and it is reset after every call. A
				// Cancel that arrives between calls would otherwise cancel the next call.
				cancellationEvent.Reset();
			}
			return default(ResultType);
		}


		protected void ThrowErrorResponse(HttpWebResponse errorResponse, string endpointPath, Exception secondBestException)
		{
			Uri endpointUrl = new Uri(string.Format("https://{0}{1}", configuration.apiHostname, endpointPath));

			ValnovanMethodFailedException translatedException = TranslateResponseToValnovanException(errorResponse.GetResponseStream(), endpointUrl);
			if (translatedException != null) {
				// We know why it failed. Great!
				Util.RethrowExceptionSameStackTrace(translatedException);
			} else {
				if (secondBestException != null) {
					// Unknown exception, but at least the caller knows this is a local error
					Util.RethrowExceptionSameStackTrace(secondBestException);
				} else {
					// Should never happen, but...
					throw new Exception(string.Format("Unexpected deserialization error processing endpoint {0} with response {1}", endpointUrl, ConvertUtf8ResponseStreamToString(errorResponse.GetResponseStream())));
				}
			}
		}


		protected ResultType CallValnovanEndpoint<ResultType>(string endpointPath, ValnovanWebMethod webMethod, Dictionary<string, string> parameters = null, Boolean secureCall = true)
		{
			bool cancelled = false;
			return CallValnovanEndpoint<ResultType>(endpointPath, webMethod, out cancelled, parameters, secureCall);
		}


		protected ResultType CallValnovanEndpoint<ResultType>(string endpointPath, ValnovanWebMethod webMethod, Dictionary<string, string> parameters, Boolean secureCall, uint timeoutOverride)
		{
			bool cancelled = false;
			return CallValnovanEndpoint<ResultType>(endpointPath, webMethod, out cancelled, parameters, secureCall, timeoutOverride);
		}


		// Call a Valnovan API endpoint with or without a request signature using a common code path for the call.
		// This routine packages all input parameters, transmits the data, and
		// returns a stream containing any reply.
		// The caller is responsible for closing the returned stream.
		protected HttpWebResponse CallValnovanEndpoint(string endpointPath, ValnovanWebMethod webMethod, Dictionary<string, string> parameters, Boolean secureCall, uint timeoutOverride, out bool cancelled, out Stream responseStream)
		{
			string httpMethodString = null;
			string uriProtocol = Uri.UriSchemeHttps;
			Uri requestUri = null;
			string requestHost = null;
			string serializedParameters = null;
			string serializedGetParameters = null;
			string computedSignature = null;
			byte[] serializedParametersUtf8 = null;
			HttpWebRequest serverRequest = null;
			AsynchronousRequestReader requestReader = null;
			uint requestTimeout = configuration.totalTimeout;
			ValnovanMethodFailedException translatedException = null;
			AsynchronousRequestReader.WaitCompleteReason requestResult = AsynchronousRequestReader.WaitCompleteReason.Cancelled;
			if (string.IsNullOrEmpty(endpointPath)) {
				throw new ArgumentNullException("endpointName");
			}

			responseStream = null;
			cancelled = false;


			DateTime requestDateTime = DateTime.UtcNow;

			// Update request time with Valnovan time differential due to changed system time
			requestDateTime = requestDateTime.Subtract(valnovanTimeOffset);

			requestHost = configuration.apiHostname;
			string requestDate = DateToRFC822(requestDateTime);

			if (parameters != null) {
				serializedParameters = SerializeParameters(parameters);
				// The same encoded string is used both as the GET query and as the POST body, so
				// the signed text is identical either way.
				serializedGetParameters = "?" + serializedParameters;
			}

			if (configuration.connectViaHttp) {
				throw new NotSupportedException("Connecting via HTTP is not supported");
			}

			if (webMethod == ValnovanWebMethod.Get) {
				httpMethodString = "GET";
				requestUri = new UriBuilder(uriProtocol, requestHost, configuration.connectViaPort, endpointPath, serializedGetParameters).Uri;
			} else {
				httpMethodString = "POST";
				requestUri = new UriBuilder(uriProtocol, requestHost, configuration.connectViaPort, endpointPath).Uri;
				// This assumes POST always has parameters. If parameters is null,
				// serializedParameters is null and Encoding.UTF8.GetBytes throws.
				serializedParametersUtf8 = Encoding.UTF8.GetBytes(serializedParameters);
			}

			// Calculate the HMAC signature for the call using the exact values sent
			if (secureCall) {
				// The signature covers the same date, method, host, path and parameter string that
				// are sent. If any of them changes after this line, the server will reject the
				// signature.
				computedSignature = GetValnovanMethodInvocationSecuritySignature(httpMethodString, endpointPath, serializedParameters, requestDateTime);
			}

			// For call logging purposes, reverse the encoding from above to produce non-encoded logged values
			if (parameters != null && parameters.Count > 0) {
				Util.Logger.globalLogger.WriteLine("Calling {0} {1} with {2} parameters", requestUri, httpMethodString, parameters.Count);
				foreach (KeyValuePair<string, string> currParameter in parameters) {
					Util.Logger.globalLogger.WriteLine("    {0}={1}", currParameter.Key, currParameter.Value);
				}
				Util.Logger.globalLogger.WriteLine("    Raw parameter payload:  {0}", serializedParameters);
				if (secureCall) {
					Util.Logger.globalLogger.WriteLine("    (Signed)");
				} else {
					Util.Logger.globalLogger.WriteLine("    (No signature)");
				}
			} else if (secureCall) {
				Util.Logger.globalLogger.WriteLine("Calling {0} {1} with no parameters (signed)", requestUri, httpMethodString);
			}
			else {
				Util.Logger.globalLogger.WriteLine("Calling {0} {1} with no parameters (no signature)", requestUri, httpMethodString);
			}

			// Create the request
			serverRequest = (HttpWebRequest) WebRequest.Create(requestUri);
			serverRequest.Accept = ContentTypeJson;
			serverRequest.Method = httpMethodString;
			if (webMethod != ValnovanWebMethod.Get) {
				serverRequest.ContentType = ContentTypeFormUrlEncoded;
			}

			// Common configuration
			serverRequest.Date = requestDateTime;
			serverRequest.ImpersonationLevel = TokenImpersonationLevel.None;

			if (timeoutOverride == NoTimeoutOverride) {
				// The casts keep values up to int.MaxValue. The NoTimeoutOverride sentinel value
				// itself is never cast.
				serverRequest.Timeout = (int) configuration.totalTimeout;
			}
			else {
				serverRequest.Timeout = (int) timeoutOverride;
			}

			serverRequest.ProtocolVersion = HttpVersion.Version11;

			if (timeoutOverride == NoTimeoutOverride) {
				serverRequest.ReadWriteTimeout = (int) configuration.readWriteTimeout;
			}
			else {
				serverRequest.ReadWriteTimeout = (int) timeoutOverride;
			}

			serverRequest.UserAgent = configuration.agentString;
			serverRequest.CookieContainer = new CookieContainer();

			// Add date field
			serverRequest.Headers.Add(ValnovanDateHeaderName, requestDate);

			// Check for an external proxy serverand configure as needed
			if ((configuration.httpProxyHost != null) && (configuration.httpProxyHost != "")) {
				serverRequest.Proxy = new WebProxy(configuration.httpProxyHost, configuration.httpProxyPort);
			} else if (!Util.Net.HasProxyServer(serverRequest)) {
				serverRequest.Proxy = Util.Net.GetWinhttpProxy();
			}

			Util.Logger.globalLogger.LogProxyInfo(serverRequest.Proxy);

			// For secure calls, add the authorization header
			if (secureCall) {
				serverRequest.Headers.Add("Authorization", "Basic " + computedSignature);
			} else {
				serverRequest.AuthenticationLevel = System.Net.Security.AuthenticationLevel.None;
			}

			// The ServicePoint is shared by every request to this host. The limit here is only
			// raised, never lowered.
			if (serverRequest.ServicePoint.ConnectionLimit < (long) configuration.connectionLimit) {
				serverRequest.ServicePoint.ConnectionLimit = (int) configuration.connectionLimit;
			}

			serverRequest.ServicePoint.UseNagleAlgorithm = configuration.useNagle;

			// Save the current protocols for re-application after GetRequestStream has sent the request.
			SecurityProtocolType originalSecurityProtocols = ServicePointManager.SecurityProtocol;

			if (configuration.permitSsl3) {
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Ssl3;
			} else {
				if (ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Ssl3)) {
					ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Ssl3;
				}
			}

			if (configuration.permitTls10) {
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls;
			} else {
				if (ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Tls)) {
					ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Tls;
				}
			}
			
			if (Util.Net.supportsTls11) {
				if (configuration.permitTls11) {
					ServicePointManager.SecurityProtocol |= Util.Net.tls11Flag;
				}
				else {
					if (ServicePointManager.SecurityProtocol.HasFlag(Util.Net.tls11Flag)) {
						ServicePointManager.SecurityProtocol &= ~Util.Net.tls11Flag;
					}
				}
			}

			if (Util.Net.supportsTls12) {
				if (configuration.permitTls12) {
					ServicePointManager.SecurityProtocol |= Util.Net.tls12Flag;
				}
				else {
					if (ServicePointManager.SecurityProtocol.HasFlag(Util.Net.tls12Flag)) {
						ServicePointManager.SecurityProtocol &= ~Util.Net.tls12Flag;
					}
				}
			}


			// Start request
			cancelled = cancellationEvent.WaitOne(0);
			if (!cancelled) {
				// The IP is requested only while none has been recorded. The 4096 value is the
				// size of each asynchronous read block.
				requestReader = new AsynchronousRequestReader(serverRequest, 4096, serializedParametersUtf8, cancellationEvent, originalSecurityProtocols, (clientIpAddress == null));
				requestReader.StartRequest();

				// Receive response
				if (timeoutOverride != NoTimeoutOverride) {
					requestTimeout = timeoutOverride;
				}
				requestResult = requestReader.WaitForCompletion((int) requestTimeout);
			}
			

			// requestResult starts as Cancelled, so if the event was already set before the
			// request started, the code takes the cancelled branch.
			if (requestResult == AsynchronousRequestReader.WaitCompleteReason.RequestDone) {

				
				if (clientIpAddress == null) {
					clientIpAddress = requestReader.clientIpAddress;
				}

				if (requestReader.serverResponse != null) {
					// The response is closed once the body has been copied into
					// responseAccumulator. The returned object is only used by the caller's using
					// block, which disposes it again.
					requestReader.serverResponse.Close();
				}

				// Check for success. Return data to caller if so; translate exception if not
				if (requestReader.failureException == null) {
					if (requestReader.responseAccumulator.Position != 0L) {
						requestReader.responseAccumulator.Seek(0, SeekOrigin.Begin);
					}
					responseStream = requestReader.responseAccumulator;
					return requestReader.serverResponse;
				} else {
					// We got some sort of exception
					Stream responseExceptionStream = requestReader.responseAccumulator;

					// Special case - This is probably a WebException due to an HTTP error status such as 400 (Bad Request). In that case
					// the response body never shows up in requestReader.responseAccumulator, so we must get it from the exception itself.
					if ((requestReader.responseAccumulator.Length == 0) && (requestReader.failureException as WebException != null)) {
						WebException castException = requestReader.failureException as WebException;
						if (castException.Response != null) {
							responseStream = castException.Response.GetResponseStream();
							// This response is not closed here. The caller's using block owns it
							// and disposes it.
							return (HttpWebResponse) castException.Response;
						}
					}

					// Now translate the response into a Valnovan exception (if supplied)
					translatedException = TranslateResponseToValnovanException(responseExceptionStream, requestUri);
					if (translatedException != null) {
						throw new ValnovanMethodFailedException(translatedException);
					} else {
						// Unexpected exception
						Util.RethrowExceptionSameStackTrace(requestReader.failureException);
					}
				}
				return null;
			} else if (requestResult == AsynchronousRequestReader.WaitCompleteReason.Cancelled) {
				this.lastCallCancelled = true;

				serverRequest.Abort();
				if ((requestReader != null) && (requestReader.serverResponse != null)) {
					requestReader.serverResponse.Close();
				}
				cancelled = true;
				return null;
			} else {
				if (requestReader.serverResponse != null) {
					requestReader.serverResponse.Close();
				}
				throw new TimeoutException("Timeout waiting for HttpWebRequest to complete");
			}
		}


		// Reads the UTF-8 response fully into memory and copies it, re-encoded as UTF-16, to a new memory-backed stream.
		// The caller is responsible for closing the returned stream.
		protected Stream ConvertUtf8ResponseStreamToUnicode(Stream serverResponseStream)
		{
			string serverResponseString = null;
			Encoding encodingUtf8Strict = Encoding.GetEncoding(Encoding.UTF8.WebName);

			if ((serverResponseStream.CanSeek) && (serverResponseStream.Position != 0L)) {
				serverResponseStream.Seek(0, SeekOrigin.Begin);
			}

			using (StreamReader srReadUtf8 = new StreamReader(serverResponseStream, encodingUtf8Strict)) {
				serverResponseString = srReadUtf8.ReadToEnd();
			}

			MemoryStream unicodeMemoryStream = new MemoryStream();

			{
				Byte[] rgbUnicodeEncoded = Encoding.Unicode.GetBytes(serverResponseString);
				unicodeMemoryStream.Write(rgbUnicodeEncoded, 0, rgbUnicodeEncoded.Length);

				unicodeMemoryStream.Position = 0L; 
				return unicodeMemoryStream;
			}

		}


		// Convert a Utf8 response to a regular string
		protected string ConvertUtf8ResponseStreamToString(Stream serverResponseStream)
		{
			Encoding encodingUtf8Strict = Encoding.GetEncoding(Encoding.UTF8.WebName);

			if ((serverResponseStream.CanSeek) && (serverResponseStream.Position != 0L)) {
				serverResponseStream.Seek(0, SeekOrigin.Begin);
			}

			using (StreamReader srReadUtf8 = new StreamReader(serverResponseStream, encodingUtf8Strict)) {

				return srReadUtf8.ReadToEnd();
			}
		}


		protected string GetValnovanMethodInvocationSecuritySignature(string webMethod, string endpointPath, string serializedParameters, DateTime requestDateTime)
		{

			string dateTimeStringRfc822 = DateToRFC822(requestDateTime);

			// Canonical form: date, upper-case method, lower-case host, path and parameters,
			// joined by newlines. A null parameter string joins as empty, so a call with no
			// parameters ends the string with a newline.
			string[] canonicalFormStrings = new string[] { dateTimeStringRfc822, webMethod.ToUpperInvariant(), configuration.apiHostname.ToLower(), endpointPath, serializedParameters };
			string canonicalRequestString = string.Join("\n", canonicalFormStrings);

			// Calculate the signature
			string signature = ComputeHash(canonicalRequestString);

			// Encode the string
			return Encode64(configuration.integrationId + ":" + signature);

		}


		protected static string SerializeParameters(Dictionary<string, string> parameters)
		{
			List<string> parameterData = new List<String>();

			if (parameters == null) {
				return "";
			}

			// Each parameter needs custom encoding. Start with a basic parameter encoding:
			foreach (KeyValuePair<string, string> currParameter in parameters) {
				// HttpUtility.UrlEncode writes lower-case hex and '+' for a space. The rules below
				// rewrite that output into the form used for signing.
				string encodedCurrParameter = string.Format("{0}={1}", HttpUtility.UrlEncode(currParameter.Key), HttpUtility.UrlEncode(currParameter.Value));

				// Special Valnovan parameter encoding rule #1: Make all percent encodings uppercase
				encodedCurrParameter = Regex.Replace(encodedCurrParameter, "(%[0-9A-Fa-f][0-9A-Fa-f])", currMatch => currMatch.Value.ToUpperInvariant());

				// Special Valnovan parameter encoding rule #2: Encode [!'()*] as per RFC 3986 convention
				encodedCurrParameter = Regex.Replace(encodedCurrParameter, "([!'()*])", currMatch => "%" + Convert.ToByte(currMatch.Value[0]).ToString("X"));

				// Special Valnovan parameter encoding rule #3: Decode ~ as a literal
				encodedCurrParameter = encodedCurrParameter.Replace("%7E", "~");

				// Special Valnovan parameter encoding rule #4: Encode space as %20, not +.
				encodedCurrParameter = encodedCurrParameter.Replace("+", "%20");

				parameterData.Add(encodedCurrParameter);
			}

			// Sort the array by parameter, keeping values matching in order
			parameterData.Sort(StringComparer.Ordinal);

			// Join the sorted array
			return string.Join("&", parameterData.ToArray());
		}


		protected static string DateToRFC822(DateTime sourceDate)
		{
			// The format pattern has no offset specifier, so the zone suffix is built by hand
			// below.
			string dateFormatString = sourceDate.ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture);

			TimeSpan currentDeviceOffset = TimeZone.CurrentTimeZone.GetUtcOffset(sourceDate);

			// An empty +hhmm field is not allowed, so the offset is always written as a sign followed by four digits
			int numericOffset = currentDeviceOffset.Hours;
			string signedNumericOffset;
			if (numericOffset < 0) {
				numericOffset *= -1;
				signedNumericOffset = "-";
			} else {
				signedNumericOffset = "+";
			}

			signedNumericOffset += numericOffset.ToString(CultureInfo.InvariantCulture).PadLeft(2, '0');

			// The sign plus two hour digits is 3 characters; PadRight adds "00" to make the
			// four-digit hhmm form.
			return dateFormatString + " " + signedNumericOffset.PadRight(5, '0');
		}


		protected void CheckUpdateServerTime(uint timeoutOverride = NoTimeoutOverride)
		{
			DateTime apiCallStart = DateTime.UtcNow;
			DateTime apiCallEnd = DateTime.UtcNow;
			DateTime serverTimeUtc = DateTime.MinValue;
			Stopwatch apiCallStopwatch = new Stopwatch();
			string timeSign = "+";

			// The lock makes concurrent callers wait, so only one ping runs per interval.
			lock (valnovanTimeOffsetLock) {
				// Quick exit for test mode.
				//   If the caller never wants to synchronize the time, this is a quick exit.
				if (configuration.valnovanTimeOffsetUpdateInterval == TimeSpan.MaxValue) {
					return;
				}

				// We normally want to skip this processing, having the client admin manage the data as needed. Moved inside a lock
				// block to ensure that only one client thread updates this data
				if (valnovanTimeOffsetInitialized) {
					TimeSpan timeSinceOffsetChecked = apiCallStart.Subtract(valnovanTimeOffsetWhenCalculated);
					// Within the update interval the cached offset is reused. Only an offset more
					// than 30 s ahead (a positive offset) is logged as a warning.
					if (timeSinceOffsetChecked.CompareTo(configuration.valnovanTimeOffsetUpdateInterval) < 0) {
						if (valnovanTimeOffset.TotalSeconds > 30) {
							Util.Logger.globalLogger.WriteLine("Warning:  client/service time differential of {0} seconds", valnovanTimeOffset.TotalSeconds);
						}

						return;
					}
				}

				// Update our notion of current UTC time with the server's time (plus/minus)
				apiCallStart = DateTime.UtcNow;
				apiCallStopwatch.Start();

				serverTimeUtc = GetServiceTimeUtc(timeoutOverride);

				apiCallStopwatch.Stop();
				// The server time is assumed to be stamped halfway through the round trip. For
				// example, a 400 ms ping moves the server time back 200 ms. The division is
				// integer division on milliseconds, so an odd millisecond is dropped.
				DateTime estimatedCallUtc = serverTimeUtc.Subtract(TimeSpan.FromMilliseconds((double)(apiCallStopwatch.ElapsedMilliseconds / 2)));

				// Calculate the local device's UTC offset and update our offset
				// Offset is in sign of client minus service.  Positive offsets indicate the client is ahead of the server.
				TimeSpan timeDifference = apiCallStart.Subtract(estimatedCallUtc);
				// A difference beyond 12 hours is reported as an exception, and the stored offset
				// is left as it was.
				if (Math.Abs(timeDifference.TotalHours) > 12) {
					// We have lost time sync with the server. This needs to be reported to the administrator.
					throw new TimeSynchronizationException(apiCallStart, estimatedCallUtc, serverTimeUtc);
				}

				this.valnovanTimeOffset = timeDifference;
				this.valnovanTimeOffsetWhenCalculated = apiCallStart;
				this.valnovanTimeOffsetInitialized = true;

				if (valnovanTimeOffset.TotalMilliseconds < 0) {
					timeSign = "-";
				}

				Util.Logger.globalLogger.WriteLine("Client:valnovan time differential is {0}{1} hours {2} minutes {3}.{4} seconds", timeSign, valnovanTimeOffset.Hours, valnovanTimeOffset.Minutes, valnovanTimeOffset.Seconds, Math.Abs(valnovanTimeOffset.Milliseconds));

			}
		}

		public DateTime GetServiceTimeUtc(uint timeoutOverride = NoTimeoutOverride)
		{
			if (configuration == null) {
				throw new InvalidOperationException("Object not initialized");
			}

			// Update our notion of current UTC time with the server's time (plus/minus)
			Authentication.ResultTime resultTime = CallValnovanEndpoint<Authentication.ResultTime>(Authentication.EndpointPath_Ping, ValnovanWebMethod.Get, null, false, timeoutOverride);

			if (resultTime != null) {
				return resultTime.utcTime;
			}
			else {
				return DateTime.MinValue;
			}
		}

		protected DateTime GetServiceTime(uint timeoutOverride)
		{
			if (configuration == null) {
				throw new InvalidOperationException("Object not initialized");
			}

			// Update our notion of current UTC time with the server's time (plus/minus)
			Authentication.ResultTime resultTime = CallValnovanEndpoint<Authentication.ResultTime>(Authentication.EndpointPath_Ping, ValnovanWebMethod.Get, null, false, timeoutOverride);

			if (resultTime != null) {
				return resultTime.localTime;
			} else {
				return DateTime.MinValue;
			}
		}


		// Directly translates a function call - use if most of the exceptions raised can be handled by directly reporting them to the client's stream and returning a default(T) value
		internal Result<ApiReturnType> CallValnovanMethodNoThrow<ApiReturnType>(Func<ApiReturnType> valnovanApiCall)
		{
			Result<ApiReturnType> methodResult = new Result<ApiReturnType>();

			// All exceptions are captured in the result and logged instead of being thrown. The
			// cancelled flag reflects the most recent endpoint call.
			methodResult.error = Util.DoNothrow(() => methodResult.result = valnovanApiCall());

			if (methodResult.error != null) {
				Util.Logger.globalLogger.WriteException(methodResult.error);
			}
			methodResult.cancelled = this.lastCallCancelled;
			return methodResult;
		}

		public void Cancel()
		{
			cancellationEvent.Set();
		}


		public string GetValnovanUsername(string specifiedUsername, string specifiedDomain)
		{
			String effectiveDomain = null;
			String exactUsername, exactDomain;
			String mappedUsername = null;

			ParseExactUsernameDomain(specifiedUsername, specifiedDomain, out exactUsername, out exactDomain);

			// Initial domain assignment
			if (string.IsNullOrEmpty(exactDomain)) {
				if (configuration.valnovanTranslateMissingDomainToComputerDomain) {
					effectiveDomain = Util.ActiveDirectory.GetMachineDomain();
					Util.Logger.globalLogger.WriteLine("Info:  No domain in logonuser parameters; translating to computer domain {0}", effectiveDomain);
				} else {
					Util.Logger.globalLogger.WriteLine("Info:  No domain in logonuser parameters");
				}
			} else {
				effectiveDomain = exactDomain;
			}

			// Okay, our username and domain components are split. Now let's apply any domain mapping operations as needed
			if ((!string.IsNullOrEmpty(effectiveDomain)) && (Util.ActiveDirectory.IsInDomain())) {

				if (configuration.valnovanDomainNameType == ClientBaseConfiguration.ValnovanUsernameDomainNameType.NetBIOS) {
					String domainQueried;
					String domainQueryResult;
					domainQueried = effectiveDomain;
					domainQueryResult = Util.ActiveDirectory.GetDomainName_Netbios(effectiveDomain);
					if (!effectiveDomain.EqualsNoCase(domainQueryResult)) {
						effectiveDomain = domainQueryResult;
						Util.Logger.globalLogger.WriteLine("Info:  Translated input domain name {0} to NetBIOS name {1}", domainQueried, domainQueryResult);
					}
				} else if (configuration.valnovanDomainNameType == ClientBaseConfiguration.ValnovanUsernameDomainNameType.DNS) {
					String domainQueried;
					String domainQueryResult;
					domainQueried = effectiveDomain;
					domainQueryResult = Util.ActiveDirectory.GetDomainName_Dns(effectiveDomain);
					if (!effectiveDomain.EqualsNoCase(domainQueryResult)) {
						effectiveDomain = domainQueryResult;
						Util.Logger.globalLogger.WriteLine("Info:  Translated input domain name {0} to DNS name {1}", domainQueried, domainQueryResult);
					}
				}
			}

			// Final username assignment
			if (configuration.valnovanUserNameFormat == ClientBaseConfiguration.ValnovanUsernameFormat.UsernameOnly) {
				// In the UsernameOnly format the original input is returned unchanged, even if it
				// contained a domain.
				mappedUsername = specifiedUsername;
			} else if (configuration.valnovanUserNameFormat == ClientBaseConfiguration.ValnovanUsernameFormat.SAM) {
				if (effectiveDomain != null && (effectiveDomain.Length > 0)) {
					mappedUsername = string.Format("{0}\\{1}", effectiveDomain, exactUsername);
				} else {
					mappedUsername = exactUsername;
				}
			} else {
				if (effectiveDomain != null && effectiveDomain.Length > 0) {
					mappedUsername = string.Format("{0}@{1}", exactUsername, effectiveDomain);
				} else {
					mappedUsername = exactUsername;
				}
			}


			return mappedUsername;
		}


		private string ComputeHash(string data)
		{
			HMACSHA1 hmacSha1 = new HMACSHA1(Encoding.UTF8.GetBytes(configuration.integrationSecret));
			byte[] dataToHash = Encoding.UTF8.GetBytes(data);

			hmacSha1.ComputeHash(dataToHash);
			// The MAC is written as lower-case hex with no separators. SHA-1 gives 40 hex
			// characters.
			return BitConverter.ToString(hmacSha1.Hash).Replace("-", "").ToLower();
		}


		private static string Encode64(string plaintext)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(plaintext));
		}



		static private object staticInternalLock = new object();

		/// <summary>
		/// Null inputs become empty strings, never null.
		/// </summary>
		public static void ParseExactUsernameDomain(string logonuserUsername, string logonuserDomain, out string exactUsername, out string exactDomain)
		{
			int i_Backslash = -1;
			int i_AtSign = -1;
			string usernameDomain = "";

			exactUsername = "";
			exactDomain = "";

			if (logonuserDomain != null) {
				exactDomain = logonuserDomain;
			}

			if (logonuserUsername != null) {

				i_Backslash = logonuserUsername.IndexOf('\\');
				i_AtSign = logonuserUsername.IndexOf('@');

				if ((i_AtSign == -1) && (i_Backslash != -1)) {
					exactUsername = logonuserUsername.Substring(i_Backslash + 1);
					usernameDomain = logonuserUsername.Substring(0, i_Backslash);
				} else if ((i_AtSign != -1) && (i_Backslash == -1)) {
					exactUsername = logonuserUsername.Substring(0, i_AtSign);
					usernameDomain = logonuserUsername.Substring(i_AtSign + 1);
				} else if ((i_AtSign != -1) && (i_Backslash != -1)) {
					if (i_Backslash < i_AtSign) {
						exactUsername = logonuserUsername.Substring(i_Backslash + 1);
						usernameDomain = logonuserUsername.Substring(0, i_Backslash);
					} else {
						exactUsername = logonuserUsername.Substring(0, i_AtSign);
						usernameDomain = logonuserUsername.Substring(i_AtSign + 1);
					}
				} else {
					exactUsername = logonuserUsername;
				}
			}

			// An explicit domain argument takes precedence over a domain embedded in the user
			// name.
			if (exactDomain.Length == 0) {
				exactDomain = usernameDomain;
			}

		}

		// Translate an HTTP response from Valnovan into an exception, or return nothing if no exception could be decoded
		private ValnovanMethodFailedException TranslateResponseToValnovanException(Stream serverResponse, Uri endpointCalled, Boolean alreadyUnicode = false)
		{

			ValnovanMethodFailedException returnException = null;
			ValnovanResult methodResult = null;
			try {
				if (serverResponse != null) {
					if (!alreadyUnicode) {
						using (Stream convertedInputStream = ConvertUtf8ResponseStreamToUnicode(serverResponse)) {
							DataContractJsonSerializer resultParser = new DataContractJsonSerializer(typeof(ValnovanResult));
							methodResult = (ValnovanResult) resultParser.ReadObject(convertedInputStream);
						}
					} else {
						if (serverResponse.CanSeek) {
							serverResponse.Seek(0, SeekOrigin.Begin);
						}
						DataContractJsonSerializer resultParser = new DataContractJsonSerializer(typeof(ValnovanResult));
						methodResult = (ValnovanResult) resultParser.ReadObject(serverResponse);
					}

				}
			} catch {

			}

			if (methodResult != null) {
				returnException = new ValnovanMethodFailedException(methodResult.methodFailureCode, methodResult.methodFailureMessage, methodResult.methodFailureDetailString, endpointCalled);
			}

			return returnException;
		}
	}

}
