namespace NetFwTypeLib {
    /// <summary>
    /// COM binding to the Windows firewall policy; the GUID and DispId must match the system type
    /// library. Calls go through IDispatch by DispId, as the members before Rules are not declared.
    /// </summary>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.Guid("98325047-C671-4174-8D81-DEFCD3F03186")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwPolicy2 {
        /// <summary>
        /// Only the rules collection is declared, so this interface gives nothing beyond rule
        /// access.
        /// </summary>
        [System.Runtime.InteropServices.DispId(7)]
        NetFwTypeLib.INetFwRules Rules {
            [System.Runtime.InteropServices.DispIdAttribute(7)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
    }
}
