/*
 * Declares managed wrappers for COM classes of the certificate enrollment library, so C# code can
 * create them with new and call into them. Each class is a ComImport type bound to a CLSID by its
 * Guid attribute. Its members are extern InternalCall declarations with no managed body; the
 * runtime forwards each call to the COM object through the interfaces the class lists. Strings
 * cross the boundary as BSTRs and object arguments as COM interface pointers, so an object id or
 * CSP information built from one wrapper is handed to another as an interface. The collection
 * classes also implement IEnumerable through their DISPID_NEWENUM member, so foreach can walk
 * their COM enumerators.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CERTENROLLLib
{
    #region CCertPropertyRequestOriginatorClass

    /// <summary>
    /// Because of ComImport and the Guid, new CCertPropertyRequestOriginatorClass() makes COM
    /// create the class with that CLSID instead of allocating an ordinary managed object.
    /// ClassInterfaceType.None means no class interface is generated, so members are reached
    /// through the listed interfaces.
    /// </summary>
    [ComImport()]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("884E2033-217D-11DA-B2A4-000E7BBB2B09")]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    internal class CCertPropertyRequestOriginatorClass : ICertPropertyRequestOriginator, CCertPropertyRequestOriginator
    {
        /// <summary>
        /// This member and the next three share their DispIds with the same-named members of the
        /// renewal and SHA-1 hash classes below. strCertificate is read according to the Encoding
        /// value, and the enum crosses as its underlying integer.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743808)]
        public virtual extern void InitializeFromCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In] [MarshalAs(UnmanagedType.BStr)] string strCertificate);

        /// <summary>
        /// None of the extern members here sets PreserveSig, so a failing HRESULT from the COM
        /// object surfaces as a managed exception rather than as a return value.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743809)]
        public virtual extern void InitializeDecode([In] EncodingType Encoding, [In] [MarshalAs(UnmanagedType.BStr)] string strEncodedData);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743813)]
        public virtual extern void RemoveFromCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In] [MarshalAs(UnmanagedType.BStr)] string strCertificate);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743814)]
        public virtual extern void SetValueOnCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In] [MarshalAs(UnmanagedType.BStr)] string strCertificate);

        /// <summary>
        /// Takes the originator value directly as a BSTR, while
        /// InitializeFromLocalRequestOriginator below takes no input at all.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610809344)]
        public virtual extern void Initialize([In] [MarshalAs(UnmanagedType.BStr)] string strRequestOriginator);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610809345)]
        public virtual extern void InitializeFromLocalRequestOriginator();
    }

    #endregion

    #region CCertPropertyRenewalClass

    /// <summary>
    /// Uses the same creation pattern as the class above with its own CLSID. Its extra members
    /// start at DispId 1610809344, next to the four it shares with the other property classes.
    /// </summary>
    [ComImport()]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("884E203A-217D-11DA-B2A4-000E7BBB2B09")]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    internal class CCertPropertyRenewalClass : ICertPropertyRenewal, CCertPropertyRenewal
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743808)]
        public virtual extern void InitializeFromCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In] [MarshalAs(UnmanagedType.BStr)] string strCertificate);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743809)]
        public virtual extern void InitializeDecode([In] EncodingType Encoding, [In] [MarshalAs(UnmanagedType.BStr)] string strEncodedData);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743813)]
        public virtual extern void RemoveFromCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In] [MarshalAs(UnmanagedType.BStr)] string strCertificate);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743814)]
        public virtual extern void SetValueOnCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In] [MarshalAs(UnmanagedType.BStr)] string strCertificate);

        /// <summary>
        /// Unlike the request originator's Initialize, this one also takes an EncodingType that
        /// governs how strRenewalValue is read.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610809344)]
        public virtual extern void Initialize([In] EncodingType Encoding, [In] [MarshalAs(UnmanagedType.BStr)] string strRenewalValue);

        /// <summary>
        /// Has the same parameter list as InitializeFromCertificate but a separate DispId, so the
        /// COM object handles it as a distinct call.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610809345)]
        public virtual extern void InitializeFromCertificateHash([In] bool MachineContext, [In] EncodingType Encoding, [In] [MarshalAs(UnmanagedType.BStr)] string strCertificate);

        /// <summary>
        /// IndexerName renames the indexer to Renewal in metadata. The parameterized COM property
        /// is then exposed as a C# indexer keyed by EncodingType: obj[encoding] returns the value
        /// encoded as requested.
        /// </summary>
        [DispId(1610809346)]
        [IndexerName("Renewal")]
        public virtual extern string this[[In] EncodingType Encoding]
        {
            // Only a getter is declared, so the indexer is read-only. The BSTR result is converted
            // to a managed string.
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
    }

    #endregion
    #region CCertPropertySHA1HashClass

    /// <summary>
    /// Property wrapper with the same shape as the renewal class: the four shared certificate
    /// members plus an Initialize and one read-only indexer.
    /// </summary>
    [ComImport()]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("884E2034-217D-11DA-B2A4-000E7BBB2B09")]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    internal class CCertPropertySHA1HashClass : ICertPropertySHA1Hash, CCertPropertySHA1Hash
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743808)]
        public virtual extern void InitializeFromCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In] [MarshalAs(UnmanagedType.BStr)] string strCertificate);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743809)]
        public virtual extern void InitializeDecode([In] EncodingType Encoding, [In] [MarshalAs(UnmanagedType.BStr)] string strEncodedData);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743813)]
        public virtual extern void RemoveFromCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In] [MarshalAs(UnmanagedType.BStr)] string strCertificate);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743814)]
        public virtual extern void SetValueOnCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In] [MarshalAs(UnmanagedType.BStr)] string strCertificate);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610809344)]
        public virtual extern void Initialize([In] EncodingType Encoding, [In] [MarshalAs(UnmanagedType.BStr)] string strRenewalValue);

        /// <summary>
        /// Read-only indexer named SHA1Hash. Like Renewal, its EncodingType argument selects the
        /// encoding of the returned string.
        /// </summary>
        [DispId(1610809345)]
        [IndexerName("SHA1Hash")]
        public virtual extern string this[[In] EncodingType Encoding]
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
    }

    #endregion
    #region CCertificatePolicyClass

    /// <summary>
    /// Creatable wrapper whose only own member is Initialize.
    /// </summary>
    [ComImport]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("884E201E-217D-11DA-B2A4-000E7BBB2B09")]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    internal class CCertificatePolicyClass : ICertificatePolicy, CCertificatePolicy
    {
        /// <summary>
        /// The CObjectId is passed as a COM interface pointer. The object id is therefore built
        /// from its own wrapper first and then handed here.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743808)]
        public virtual extern void Initialize([In] [MarshalAs(UnmanagedType.Interface)] CObjectId pValue);
    }

    #endregion

    #region CCertificatePoliciesClass

    /// <summary>
    /// Collection wrapper. Besides ICertificatePolicies it implements IEnumerable, and that
    /// interface is satisfied by the extern GetEnumerator below.
    /// </summary>
    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [Guid("884E201F-217D-11DA-B2A4-000E7BBB2B09")]
    [ClassInterface(ClassInterfaceType.None)]
    internal class CCertificatePoliciesClass : ICertificatePolicies, CCertificatePolicies, IEnumerable
    {
        /// <summary>
        /// DispId -4 is the standard DISPID_NEWENUM. The custom marshaler wraps the IEnumVARIANT
        /// returned by COM in a managed IEnumerator, which is what lets foreach iterate the
        /// collection. FRestricted hides the member from type library browsers.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(-4)]
        [TypeLibFunc(TypeLibFuncFlags.FRestricted)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        public virtual extern IEnumerator GetEnumerator();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        public virtual extern void Add([In] [MarshalAs(UnmanagedType.Interface)] CCertificatePolicy pVal);

        /// <summary>
        /// Removes by integer position rather than by object. The valid range of positions is
        /// enforced by the COM collection, and an out-of-range index surfaces as an exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(3)]
        public virtual extern void Remove([In] int Index);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(4)]
        public virtual extern void Clear();
    }

    #endregion

    #region CCspInformationClass

    /// <summary>
    /// Describes one cryptographic provider. It can be initialized either by provider name or by
    /// provider type plus algorithm.
    /// </summary>
    [ComImport]
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [Guid("884E2007-217D-11DA-B2A4-000E7BBB2B09")]
    internal class CCspInformationClass : ICspInformation, CCspInformation
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743808)]
        public virtual extern void InitializeFromName([In] [MarshalAs(UnmanagedType.BStr)] string strName);

        /// <summary>
        /// Combines a provider type, an algorithm object id passed as an interface pointer, and the
        /// MachineContext flag.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743809)]
        public virtual extern void InitializeFromType([In] X509ProviderType Type, [In] [MarshalAs(UnmanagedType.Interface)] CObjectId pAlgorithm, [In] bool MachineContext);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743822)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string GetDefaultSecurityDescriptor([In] bool MachineContext);

        /// <summary>
        /// Takes AlgorithmOperationFlags together with an algorithm id and returns a CCspStatus.
        /// The status is wrapped in a runtime-callable wrapper around the COM interface.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743824)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern CCspStatus GetCspStatusFromOperations([In] [MarshalAs(UnmanagedType.Interface)] CObjectId pAlgorithm, [In] AlgorithmOperationFlags Operations);
    }

    #endregion 
    #region CCspInformationsClass

    /// <summary>
    /// Collection of provider descriptions. Besides Add, Remove, Clear and enumeration it offers
    /// lookups that return statuses, algorithms and hash ids.
    /// </summary>
    [ComImport]
    [Guid("884E2008-217D-11DA-B2A4-000E7BBB2B09")]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [ClassInterface(ClassInterfaceType.None)]
    internal class CCspInformationsClass : ICspInformations, CCspInformations, IEnumerable
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(-4)]
        [TypeLibFunc(TypeLibFuncFlags.FRestricted)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        public virtual extern IEnumerator GetEnumerator();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        public virtual extern void Add([In] [MarshalAs(UnmanagedType.Interface)] CCspInformation pVal);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(3)]
        public virtual extern void Remove([In] int Index);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(4)]
        public virtual extern void Clear();

        /// <summary>
        /// Takes no arguments and fills the collection from the COM side, unlike Add, which takes a
        /// single CCspInformation.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743814)]
        public virtual extern void AddAvailableCsps();

        /// <summary>
        /// IndexerName ItemByName turns the parameterized property into a C# indexer keyed by
        /// provider name: csps[name] returns that provider's CCspInformation.
        /// </summary>
        [DispId(1610743815)]
        [IndexerName("ItemByName")]
        public virtual extern CCspInformation this[[In] [MarshalAs(UnmanagedType.BStr)] string strName]
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Looks up a status from a provider name and an X509KeySpec rather than from an
        /// information object.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743816)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern CCspStatus GetCspStatusFromProviderName([In] [MarshalAs(UnmanagedType.BStr)] string strProviderName, [In] X509KeySpec LegacyKeySpec);

        /// <summary>
        /// Returns the ICspStatuses interface rather than a class wrapper. This method and the two
        /// after it each take a CCspInformation argument.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743817)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern ICspStatuses GetCspStatusesFromOperations([In] AlgorithmOperationFlags Operations, [In] [MarshalAs(UnmanagedType.Interface)] CCspInformation pCspInformation);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743818)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern ICspAlgorithms GetEncryptionCspAlgorithms([In] [MarshalAs(UnmanagedType.Interface)] CCspInformation pCspInformation);

        /// <summary>
        /// Returns the hash algorithm ids as a CObjectIds collection interface.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743819)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern CObjectIds GetHashAlgorithms([In] [MarshalAs(UnmanagedType.Interface)] CCspInformation pCspInformation);
    }

    #endregion  
    #region CCspStatusClass

    /// <summary>
    /// Creatable status wrapper. Its only own member pairs a provider with an algorithm.
    /// </summary>
    [ComImport]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("884E2009-217D-11DA-B2A4-000E7BBB2B09")]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    internal class CCspStatusClass : ICspStatus, CCspStatus
    {
        /// <summary>
        /// Both arguments are marshaled as interface pointers: a CCspInformation and an
        /// ICspAlgorithm.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743808)]
        public virtual extern void Initialize([In] [MarshalAs(UnmanagedType.Interface)] CCspInformation pCsp, [In] [MarshalAs(UnmanagedType.Interface)] ICspAlgorithm pAlgorithm);
    }

    #endregion

    #region CCryptAttributesClass

    /// <summary>
    /// Attribute collection with the same Add, Remove, Clear and enumeration pattern as the other
    /// collections, plus a lookup by object id and a bulk add.
    /// </summary>
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [Guid("884E202D-217D-11DA-B2A4-000E7BBB2B09")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComImport()]
    internal class CCryptAttributesClass : ICryptAttributes, CCryptAttributes, IEnumerable
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(-4)]
        [TypeLibFunc(TypeLibFuncFlags.FRestricted)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        public virtual extern IEnumerator GetEnumerator();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        public virtual extern void Add([In] [MarshalAs(UnmanagedType.Interface)] CCryptAttribute pVal);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(3)]
        public virtual extern void Remove([In] int Index);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(4)]
        public virtual extern void Clear();

        /// <summary>
        /// The indexer named IndexByObjectId maps an object id to an int. That int is the same type
        /// Remove takes as its position.
        /// </summary>
        [DispId(1610743814)]
        [IndexerName("IndexByObjectId")]
        public virtual extern int this[[In] [MarshalAs(UnmanagedType.Interface)] CObjectId pObjectId]
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// Takes a whole CCryptAttributes collection as one interface pointer, while Add takes a
        /// single CCryptAttribute.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743815)]
        public virtual extern void AddRange([In] [MarshalAs(UnmanagedType.Interface)] CCryptAttributes pValue);
    }
    #endregion

    #region CCryptAttributeClass

    /// <summary>
    /// Wrapper for a single attribute. It is initialized either from an object id or from a set of
    /// values.
    /// </summary>
    [ComImport]
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [Guid("884E202C-217D-11DA-B2A4-000E7BBB2B09")]
    internal class CCryptAttributeClass : ICryptAttribute, CCryptAttribute
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743808)]
        public virtual extern void InitializeFromObjectId([In] [MarshalAs(UnmanagedType.Interface)] CObjectId pObjectId);

        /// <summary>
        /// Builds the attribute from a CX509Attributes collection instead of from a lone object id.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743809)]
        public virtual extern void InitializeFromValues([In] [MarshalAs(UnmanagedType.Interface)] CX509Attributes pAttributes);
    }

    #endregion
}
