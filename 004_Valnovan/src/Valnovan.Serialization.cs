/*
 * Data contracts for the service's JSON reply envelope: a status, an optional failure code,
 * message and detail, and, in the generic form, a typed payload.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Valnovan {
    [ DataContract ]
    internal class ValnovanResult<ResultType> {
        /// <summary>
        /// IsRequired makes reading fail with a SerializationException when "stat" is absent;
        /// EmitDefaultValue false omits zero or null fields when writing.
        /// </summary>
        [ DataMember ( Name = "stat", IsRequired = true ) ]
        public string methodSucceeded;


        [ DataMember ( Name = "code", EmitDefaultValue = false ) ]
        public ulong methodFailureCode;


        [ DataMember ( Name = "message", EmitDefaultValue = false ) ]
        public string methodFailureMessage;


        [ DataMember ( Name = "message_detail", EmitDefaultValue = false ) ]
        public string methodFailureDetailString;


        [ DataMember ( Name = "response", IsRequired = true ) ]
        public ResultType methodResult;
    }


    /// <summary>
    /// The same envelope without "response", for methods whose reply has no payload.
    /// </summary>
    [ DataContract ]
    internal class ValnovanResult {
        [ DataMember ( Name = "stat", IsRequired = true ) ]
        public string methodSucceeded;


        [ DataMember ( Name = "code", EmitDefaultValue = false ) ]
        public ulong methodFailureCode;


        [ DataMember ( Name = "message", EmitDefaultValue = false ) ]
        public string methodFailureMessage;


        [ DataMember ( Name = "message_detail", EmitDefaultValue = false ) ]
        public string methodFailureDetailString;
    }
}
