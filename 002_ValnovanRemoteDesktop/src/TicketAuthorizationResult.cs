/*
 * Records a ticket check's outcome as a validity flag, one reason code and a combinable set of
 * failed fields, packed by ToString into a dotted numeric string.
 */
using System;

namespace Valnovan.RemoteDesktop
{
	public class TicketAuthorizationResult
	{
		public bool									isValid;
		public InvalidReason						invalidReason;
		public ValidationFailureFields				validationFailureFields;


		public override string ToString()
		{
			string strIsValid = "0";
			if( isValid )
			{
				strIsValid = "1";
			}
			// For example, invalid with ValidationFailure on User and ClientIP yields "0.4.9".
			return string.Format( "{0}.{1}.{2}", strIsValid, (int) invalidReason, (int) validationFailureFields );
		}


		public enum InvalidReason
		{
			None					= 0,
			NotRecognized			= 1,
			Expired					= 2,
			AlreadyRedeemed			= 3,
			ValidationFailure		= 4,
			Policy					= 5,
			Other					= 6
		}


		[Flags]
		public enum ValidationFailureFields
		{
			None					= 0,
			User					= 1,
			GatewayMachineName		= 2,
			TargetServer			= 4,
			ClientIP				= 8
		}

		/// <summary>
		/// Defaults to invalid with no reason recorded.
		/// </summary>
		public TicketAuthorizationResult()
		{
			isValid					= false;
			invalidReason			= InvalidReason.None;
			validationFailureFields	= ValidationFailureFields.None;
		
		}
	}
}
