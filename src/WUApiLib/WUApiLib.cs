/*
 * Declares COM interop interfaces for the Windows Update Agent API, called through IDispatch with
 * the listed dispatch ids. Control runs from UpdateSession.CreateUpdateSearcher to an
 * IUpdateSearcher. Its Search returns an ISearchResult holding an enumerable UpdateCollection, and
 * its QueryHistory returns enumerable history entries, each carrying a Date. The IUpdate through
 * IUpdate5 chain re-declares Title at each level and adds severity and browse-only properties at
 * the top. TypeIdentifier marks each interface for type equivalence by GUID, so it matches a
 * same-GUID interface defined elsewhere.
 */
namespace WUApiLib
{
    using System;
    using System.Collections;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [Guid("d40cff62-e08c-4498-941a-01e25f0fd33c")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport]
    public interface ISearchResult
    {
        [DispId(0x60020003)]
        UpdateCollection Updates
        {
            // InternalCall marks the getter as implemented outside managed code. The MarshalAs
            // settings fix how values cross the COM boundary: BSTR for strings and interface
            // pointers for objects.
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020003)][return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [Guid("27e94b0d-5139-49a2-9a61-93522dc54652")]
    [TypeIdentifier]
    [DefaultMember("Title")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport]
    public interface IUpdate4 : IUpdate3
    {
        /// <summary>
        /// Each level hides the inherited Title with new but keeps dispatch id 0, the default
        /// member, so every level reads the same property.
        /// </summary>
        [DispId(0)]
        new string Title
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0)][return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
    }


    [Guid("c1c2f21a-d2f4-4902-b5c6-8a081c19a890")]
    [TypeIdentifier]
    [DefaultMember("Title")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport]
    public interface IUpdate5 : IUpdate4
    {
        [DispId(0)]
        new string Title
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0)][return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// The MSRC severity text of the update, returned as a BSTR.
        /// </summary>
        [DispId(0x6002001A)]
        string MsrcSeverity
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002001A)][return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(0x60040001)]
        bool BrowseOnly
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60040001)]
            get;
        }
    }

    [TypeIdentifier]
    [DefaultMember("Title")]
    [ComImport, Guid("144fe9b0-d23d-4a8b-8634-fb4457533b7a")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdate2 :  IUpdate
    {
        [DispId(0)]
        new string Title
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0)][return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
    }

    [TypeIdentifier, ComImport, Guid("112eda6b-95b3-476f-9d90-aee82c6b8181")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [DefaultMember("Title")]
    public interface IUpdate3 : IUpdate2 
    {
        [DispId(0)]
        new string Title
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0)][return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
    }

    [TypeIdentifier]
    [Guid("6a92b07a-d821-4682-b423-5c805022cc4d")]
    [DefaultMember("Title")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport]
    public interface IUpdate
    {
        [DispId(0)]
        string Title
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0)][return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
    }


    [Guid("be56a644-af0e-4e0e-a311-c1d8e695cbff")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport]
    public interface IUpdateHistoryEntry
    {
        /// <summary>
        /// The date of a history entry, converted from the COM date to DateTime.
        /// </summary>
        [DispId(0x60020004)]
        DateTime Date
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020004)]
            get;
        }
    }

    [TypeIdentifier]
    [Guid("8f45abf1-f9ae-4b95-a933-f0f66e5056ea")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport]
    public interface IUpdateSearcher
    {
        /// <summary>
        /// Returns Count entries starting at startIndex. For example, when GetTotalHistoryCount
        /// gives 25, QueryHistory(0, 25) covers the whole history.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Interface)]
        [DispId(0x6002000b)]
        IUpdateHistoryEntryCollection QueryHistory([In] int startIndex, [In] int Count);
        /// <summary>
        /// The criteria string is passed as a BSTR, and the result comes back as a COM interface
        /// pointer.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Interface)]
        [DispId(0x6002000c)]
        ISearchResult Search([In, MarshalAs(UnmanagedType.BStr)] string criteria);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x6002000e)]
        int GetTotalHistoryCount();
    }

    /// <summary>
    /// Declares no members of its own; its items are reached by enumerating it.
    /// </summary>
    [Guid("07f7438c-7709-4ca5-b518-91279288134e")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport]
    public interface UpdateCollection : IEnumerable
    {
    }

    [Guid("a7f04f3c-a290-435b-aadf-a116c3357a5c")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport]
    public interface IUpdateHistoryEntryCollection : IEnumerable
    {
    }

    /// <summary>
    /// The searcher factory is the single member declared on the session.
    /// </summary>
    [Guid("918efd1e-b5d8-4c90-8540-aeb9bdc56f9d")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport]
    public interface UpdateSession
    {
        [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Interface)]
        [DispId(0x60020004)]
        IUpdateSearcher CreateUpdateSearcher();
    }
}
