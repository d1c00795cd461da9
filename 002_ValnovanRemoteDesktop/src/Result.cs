using System;
using System.ComponentModel;
using System.Management;

using System.Runtime.InteropServices;

using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace Valnovan.RemoteDesktop
{
	/// <summary>
	/// Generic outcome of a web service call: success flag, error code, type and message, plus the
	/// returned value.
	/// </summary>
	public class Result< ReturnValueType >
	{
		public bool			succeeded;
		public int			errorCode;
		public string			errorType;
		public string			errorMessage;
		public ReturnValueType result;

		/// <summary>
		/// When an exception is given, its error info overrides newSucceeded and newErrorCode, so
		/// succeeded ends up false.
		/// </summary>
		public       Result( ReturnValueType newResult, bool newSucceeded, int newErrorCode, Exception errorDescription )
		{
			result			= newResult;
			succeeded		= newSucceeded;

			if( errorDescription != null )
			{
				SetErrorInfo( errorDescription );
			}
			else
			{
				errorType		= "Unknown";
				errorMessage	= "Result not yet set.";
				errorCode		= newErrorCode;
			}
		}

		/// <summary>
		/// Parameterless constructor for serializers, which need one to rebuild the object.
		/// </summary>
		protected Result()
		{
		}


		/// <summary>
		/// Fails (succeeded false, code 2) until a caller overwrites it; class results get a fresh
		/// instance instead of null.
		/// </summary>
		public static Result< ReturnValueType > GetDefaultResult()
		{
			ReturnValueType returnValue = default( ReturnValueType );


			// Magic to generate a default result. This works for value types, but we restrict it to only calls on objects so that we pick the correct constructor.
			if( typeof( ReturnValueType ).IsClass && !typeof( ReturnValueType ).Equals( typeof( string ) ) )
			{
				returnValue = (ReturnValueType) System.Activator.CreateInstance( typeof( ReturnValueType ) );
			}

			return new Result<ReturnValueType>( returnValue, false, 2, null );
		}





		/// <summary>
		/// Marks the result failed and takes its code from the exception: COM error code, Win32
		/// native code, or otherwise the HRESULT mapped by Marshal.
		/// </summary>
		public void SetErrorInfo( Exception errorToDescribe )
		{
			succeeded		= false;

			errorType		= errorToDescribe.GetType().Name;
			errorMessage	= errorToDescribe.Message;

			if( errorToDescribe is COMException )
			{
				COMException comException = errorToDescribe as COMException;
				errorCode	= comException.ErrorCode;
			}
			else if( errorToDescribe is Win32Exception )
			{
				Win32Exception win32Exception = errorToDescribe as Win32Exception;
				errorCode	= win32Exception.NativeErrorCode;
			}
			else
			{
				errorCode	= System.Runtime.InteropServices.Marshal.GetHRForException( errorToDescribe );
			}
		}
	}


	/// <summary>
	/// Result that can carry an HMAC signature so a receiver holding the same key can check it.
	/// </summary>
	public class SecureResult< ReturnValueType > : Result< ReturnValueType >
	{		
		// Result that is a copy with new result data added.
		public SecureResult( ReturnValueType newResult, bool newSucceeded, int newErrorCode, Exception newErrorDescription )
			: base( newResult, newSucceeded, newErrorCode, newErrorDescription )
		{
		}

		/// <summary>
		/// Private parameterless constructor kept for serialization only.
		/// </summary>
		private SecureResult()
		{
		}


		public static new SecureResult< ReturnValueType > GetDefaultResult()
		{
			ReturnValueType returnValue = default( ReturnValueType );


			// Magic to generate a default result. This works for value types, but we restrict it to only calls on objects so that we pick the correct constructor.
			if( typeof( ReturnValueType ).IsClass && !typeof( ReturnValueType ).Equals( typeof( string ) ) )
			{
				returnValue = (ReturnValueType) System.Activator.CreateInstance( typeof( ReturnValueType ) );
			}

			return new SecureResult<ReturnValueType>( returnValue, false, 2, null);
		}


		/*
		 * hmacSignature is the Base64 HMAC-SHA512, keyed with the given key, of the following contents:
		 *	hostname in upper case
		 *	UTC datetime y/M/d H:m:s.fff (unpadded)
		 *	succeeded - "true" or "false"
		 *	errorCode
		 *	result - ToString of the result
		 *
		 *	each followed by a line break.
		 *
		 *	Populated by SignResult.
		 *
		 */
		[DataMember]
		public string			hmacSignature	{ get; private set; }

		/// <summary>
		/// The date string that was signed, kept because the receiver needs it to rebuild the
		/// signed text.
		/// </summary>
		[DataMember]
		public string			hmacDateTime	{ get; private set; }


		// Signs the result; any failure is logged rather than thrown.
		public void SignResult( string thisMachineHostname, string hmacKey )
		{
			// Errors are logged and swallowed, so on failure both signature fields keep their
			// earlier values, null if never signed.
			try			
			{
				if( thisMachineHostname == null )
				{
					throw new ArgumentNullException( "thisMachineHostname" );
				}
				if( hmacKey == null )
				{
					throw new ArgumentNullException( "hmacKey" );
				}

				// Convert everything to strings.
				String			hostname	= thisMachineHostname.ToUpper();

				// Unpadded fields: 2024-03-05 07:08:09.045 becomes "2024/3/5 7:8:9.45", so the
				// receiver must reuse hmacDateTime, not reformat.
				DateTime		dateTime	= DateTime.UtcNow;

				String			dateString	= string.Format( "{0}/{1}/{2} {3}:{4}:{5}.{6}", dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second, dateTime.Millisecond );

				String			successCode	= "false";
				String			errorCodeStr = errorCode.ToString();

				if( succeeded )
				{
					successCode	= "true";
				}


				// Create a string from the secure data.
				StringBuilder stringBuilder = new StringBuilder();					
				stringBuilder.AppendLine( hostname );
				stringBuilder.AppendLine( dateString );
				stringBuilder.AppendLine( successCode );
				stringBuilder.AppendLine( errorCodeStr );
				// Throws for a null result; the catch below then leaves the result unsigned.
				stringBuilder.AppendLine( result.ToString() );

				// Encode strings as UTF-8
				byte[] hmacBytes		= Encoding.UTF8.GetBytes( hmacKey );
				byte[] dataBytes	= Encoding.UTF8.GetBytes( stringBuilder.ToString() );

				HMACSHA512 dataHmac = new HMACSHA512( hmacBytes );

				// Sign the data with the key.
				byte[] hashOfData = dataHmac.ComputeHash( dataBytes );


				this.hmacDateTime			=	dateString;
				this.hmacSignature			=	System.Convert.ToBase64String( hashOfData );
			}
			catch( Exception e )
			{
				Util.LogRDWebException( e, string.Format("calculating hash hostname={0}", thisMachineHostname) );			
			}
		}
	}
}
