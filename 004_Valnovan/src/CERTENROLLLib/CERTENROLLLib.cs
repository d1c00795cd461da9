/*
 * Declares managed wrappers for a family of COM certificate-property classes, each bound to its
 * COM class by the Guid on it. No method has a managed body: each is extern with InternalCall, so
 * the runtime forwards the call to the COM object through the interfaces the class lists, and
 * strings cross as BSTRs. All eight classes declare the same four members, under identical
 * DispIds, for reading a property from a certificate, decoding it, removing it and writing it
 * back. All but CCertPropertyClass add their own initializer carrying the property's value. None
 * of the methods use PreserveSig, so a failing HRESULT reaches the caller as an exception rather
 * than a return value.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CERTENROLLLib
{
    /// <summary>
    /// Wraps the archived-key-hash property. Beyond the shared members it adds an Initialize that
    /// takes the hash as an encoded string, and a getter that returns it. ClassInterfaceType.None
    /// stops the runtime from generating a class interface, so callers reach these members only
    /// through the listed interfaces.
    /// </summary>
    [ComImport]
    [TypeLibType(2)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("884E203B-217D-11DA-B2A4-000E7BBB2B09")]
    internal class CCertPropertyArchivedKeyHashClass : ICertPropertyArchivedKeyHash, CCertPropertyArchivedKeyHash
    {
        /// <summary>
        /// strCertificate is one BSTR whose format the Encoding argument names. The DispIds on this
        /// and the next three members are the same in every class of the file, which marks them as
        /// members of a shared base interface.
        /// </summary>
        [DispId(1610743808)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void InitializeFromCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
        
        /// <summary>
        /// Takes a property value that is already encoded, in the format named by Encoding, rather
        /// than a whole certificate.
        /// </summary>
        [DispId(1610743809)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void InitializeDecode([In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strEncodedData);
        
        /// <summary>
        /// Shares the parameter shape of InitializeFromCertificate, so the same certificate string
        /// and encoding can be passed to both.
        /// </summary>
        [DispId(1610743813)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void RemoveFromCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
        
        /// <summary>
        /// Also takes the whole certificate as one encoded string. Any error reported by the COM
        /// side surfaces here as an exception.
        /// </summary>
        [DispId(1610743814)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void SetValueOnCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
        
        /// <summary>
        /// Here the string is the hash value itself, not a certificate. Encoding tells the COM side
        /// how to read that string.
        /// </summary>
        [DispId(1610809344)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Initialize([In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strArchivedKeyHashValue);
        
        /// <summary>
        /// SpecialName together with the get_ prefix marks this as a property accessor. Because it
        /// takes an Encoding argument, it is a parameterized getter: the caller picks the format in
        /// which the hash string comes back.
        /// </summary>
        [DispId(1610809345)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [SpecialName]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string get_ArchivedKeyHash([In] EncodingType Encoding);
    }

    /// <summary>
    /// Wraps the auto-enroll property. Its only extra member is an Initialize that takes a template
    /// name.
    /// </summary>
    [ComImport]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("884E2032-217D-11DA-B2A4-000E7BBB2B09")]
    [TypeLibType(2)]
    internal class CCertPropertyAutoEnrollClass : ICertPropertyAutoEnroll, CCertPropertyAutoEnroll
    {
        [DispId(1610743808)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void InitializeFromCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
        
        [DispId(1610743809)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void InitializeDecode([In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strEncodedData);
        
        [DispId(1610743813)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void RemoveFromCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
        
        [DispId(1610743814)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void SetValueOnCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
        
        /// <summary>
        /// The only value this property carries is a single template-name string, passed as a BSTR.
        /// </summary>
        [DispId(1610809344)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Initialize([In][MarshalAs(UnmanagedType.BStr)] string strTemplateName);
    }

    /// <summary>
    /// Wraps the backed-up property. It offers two initializers: one records only the flag, and the
    /// other records the flag together with an explicit date.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(2)]
    [Guid("884E2038-217D-11DA-B2A4-000E7BBB2B09")]
    [ComImport]
    internal class CCertPropertyBackedUpClass : ICertPropertyBackedUp, CCertPropertyBackedUp
    {
        [DispId(1610743808)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void InitializeFromCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
        
        [DispId(1610743809)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void InitializeDecode([In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strEncodedData);
        
        [DispId(1610743813)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void RemoveFromCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
        
        [DispId(1610743814)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void SetValueOnCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
        
        /// <summary>
        /// Takes only the flag, so any time recorded with it is chosen on the COM side, not by the
        /// caller.
        /// </summary>
        [DispId(1610809344)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void InitializeFromCurrentTime([In] bool BackedUpValue);
        
        /// <summary>
        /// By default the interop layer marshals a DateTime argument to COM as an OLE Automation
        /// DATE, so the value is converted on the way out.
        /// </summary>
        [DispId(1610809345)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Initialize([In] bool BackedUpValue, [In] DateTime Date);
    }

    /// <summary>
    /// The plain property wrapper. It declares only the four shared members and has no initializer
    /// that sets a value.
    /// </summary>
    [ComImport]
    [Guid("884E202E-217D-11DA-B2A4-000E7BBB2B09")]
    [TypeLibType(2)]
    [ClassInterface(ClassInterfaceType.None)]
    internal class CCertPropertyClass : ICertProperty, CCertProperty
    {
        [DispId(1610743808)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void InitializeFromCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
        
        [DispId(1610743809)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void InitializeDecode([In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strEncodedData);
        
        [DispId(1610743813)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void RemoveFromCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
        
        [DispId(1610743814)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void SetValueOnCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
    }

    /// <summary>
    /// Wraps the description property. Its extra Initialize takes the description text.
    /// </summary>
    [ComImport]
    [TypeLibType(2)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("884E2031-217D-11DA-B2A4-000E7BBB2B09")]
    internal class CCertPropertyDescriptionClass : ICertPropertyDescription, CCertPropertyDescription
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743808)]
        public virtual extern void InitializeFromCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
        
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743809)]
        public virtual extern void InitializeDecode([In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strEncodedData);
        
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743813)]
        public virtual extern void RemoveFromCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
        
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743814)]
        public virtual extern void SetValueOnCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
        
        /// <summary>
        /// The description crosses to COM as a single BSTR.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610809344)]
        public virtual extern void Initialize([In][MarshalAs(UnmanagedType.BStr)] string strDescription);
    }

    /// <summary>
    /// Wraps the enrollment-policy-server property. One Initialize stores four flag values and four
    /// strings. Eight getters follow, each returning either a string or one of the same flag types
    /// Initialize takes.
    /// </summary>
    [ComImport]
    [Guid("884E204C-217D-11DA-B2A4-000E7BBB2B09")]
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(2)]
    internal class CCertPropertyEnrollmentPolicyServerClass : ICertPropertyEnrollmentPolicyServer, CCertPropertyEnrollmentPolicyServer
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743808)]
        public virtual extern void InitializeFromCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
        
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743809)]
        public virtual extern void InitializeDecode([In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strEncodedData);
        
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743813)]
        public virtual extern void RemoveFromCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
        
        [DispId(1610743814)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void SetValueOnCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
        
        /// <summary>
        /// AuthFlags and EnrollmentServerAuthFlags share one type, and all four strings are BSTRs,
        /// so swapping two same-typed arguments still compiles. Check the argument order at each
        /// call site.
        /// </summary>
        [DispId(1610809344)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Initialize([In] EnrollmentPolicyServerPropertyFlags PropertyFlags, [In] X509EnrollmentAuthFlags AuthFlags, [In] X509EnrollmentAuthFlags EnrollmentServerAuthFlags, [In] PolicyServerUrlFlags UrlFlags, [In][MarshalAs(UnmanagedType.BStr)] string strRequestId, [In][MarshalAs(UnmanagedType.BStr)] string strUrl, [In][MarshalAs(UnmanagedType.BStr)] string strId, [In][MarshalAs(UnmanagedType.BStr)] string strEnrollmentServerUrl);
        
        /// <summary>
        /// Returns a BSTR. The DispIds of this class's own members run from 1610809344 upward by
        /// one, in the order they are declared.
        /// </summary>
        [DispId(1610809345)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string GetPolicyServerUrl();
        
        [DispId(1610809346)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string GetPolicyServerId();
        
        [DispId(1610809347)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string GetEnrollmentServerUrl();
        
        [DispId(1610809348)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string GetRequestIdString();
        
        /// <summary>
        /// Returns the same flag type that Initialize takes as PropertyFlags. It is the only member
        /// of this class that returns that type.
        /// </summary>
        [DispId(1610809349)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern EnrollmentPolicyServerPropertyFlags GetPropertyFlags();
        
        /// <summary>
        /// Returns the same flag type that Initialize takes as UrlFlags.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610809350)]
        public virtual extern PolicyServerUrlFlags GetUrlFlags();
        
        /// <summary>
        /// This getter and the next both return X509EnrollmentAuthFlags, so the type alone does not
        /// tell which of the two auth arguments of Initialize each one reflects.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610809351)]
        public virtual extern X509EnrollmentAuthFlags GetAuthentication();
        
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610809352)]
        public virtual extern X509EnrollmentAuthFlags GetEnrollmentServerAuthentication();
    }

    /// <summary>
    /// Wraps the friendly-name property. Its extra Initialize takes the name text.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("884E2030-217D-11DA-B2A4-000E7BBB2B09")]
    [ComImport]
    [TypeLibType(2)]
    internal class CCertPropertyFriendlyNameClass : ICertPropertyFriendlyName, CCertPropertyFriendlyName
    {
        [DispId(1610743808)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void InitializeFromCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
        
        [DispId(1610743809)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void InitializeDecode([In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strEncodedData);
        
        [DispId(1610743813)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void RemoveFromCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
        
        [DispId(1610743814)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void SetValueOnCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
        
        /// <summary>
        /// The friendly name crosses to COM as a single BSTR.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610809344)]
        public virtual extern void Initialize([In][MarshalAs(UnmanagedType.BStr)] string strFriendlyName);
    }

    /// <summary>
    /// Wraps the key-provider-info property. Unlike the other initializers in the file, its
    /// Initialize takes a COM object instead of a string.
    /// </summary>
    [TypeLibType(2)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("884E2036-217D-11DA-B2A4-000E7BBB2B09")]
    [ComImport]
    internal class CCertPropertyKeyProvInfoClass : ICertPropertyKeyProvInfo, CCertPropertyKeyProvInfo
    {
        [DispId(1610743808)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void InitializeFromCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
        
        [DispId(1610743809)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void InitializeDecode([In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strEncodedData);
        
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743813)]
        public virtual extern void RemoveFromCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
        
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743814)]
        public virtual extern void SetValueOnCertificate([In] bool MachineContext, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strCertificate);
        
        /// <summary>
        /// UnmanagedType.Interface passes the CX509PrivateKey as a COM interface pointer, so the
        /// argument must be a live COM-visible object, not an encoded string.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610809344)]
        public virtual extern void Initialize([In][MarshalAs(UnmanagedType.Interface)] CX509PrivateKey pValue);
    }
}
