/*
 * Gives managed code typed access to Windows firewall rules. INetFwRule exposes the settable
 * properties of one rule, INetFwRules adds a rule to the firewall's collection, and the three
 * enums supply the numbers taken by Protocol, Direction and Action. Protocol is declared as int,
 * so NET_FW_IP_PROTOCOL_ values are cast to it, while Direction and Action take their enums
 * directly. Nothing is held on the managed side; each get or set reaches the native firewall
 * object.
 */
namespace NetFwTypeLib {
    /// <summary>
    /// COM binding to one Windows firewall rule; only the members the rules manager sets are
    /// declared, so calls go through IDispatch by DispId. The GUID and DispIds must match the
    /// system type library.
    /// </summary>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwRule {
        /// <summary>
        /// The DispId is given on the property and again on each accessor, and all copies carry the
        /// same number. A number that disagrees with the type library makes IDispatch invoke a
        /// different member or fail.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1)]
        string Name {
            // BStr marshaling converts between the managed string and a COM BSTR in both
            // directions.
            [System.Runtime.InteropServices.DispIdAttribute(1)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(1)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            set;
        }

        [System.Runtime.InteropServices.DispId(3)]
        string ApplicationName {
            [System.Runtime.InteropServices.DispIdAttribute(3)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(3)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Assigning (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP stores 6, and UDP stores 17.
        /// </summary>
        [System.Runtime.InteropServices.DispId(5)]
        int Protocol {
            [System.Runtime.InteropServices.DispIdAttribute(5)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(5)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            set;
        }

        /// <summary>
        /// Takes NET_FW_RULE_DIRECTION_ directly: 1 for inbound, 2 for outbound.
        /// </summary>
        [System.Runtime.InteropServices.DispId(11)]
        NetFwTypeLib.NET_FW_RULE_DIRECTION_ Direction {
            [System.Runtime.InteropServices.DispIdAttribute(11)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(11)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            set;
        }

        [System.Runtime.InteropServices.DispId(14)]
        bool Enabled {
            [System.Runtime.InteropServices.DispIdAttribute(14)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(14)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            set;
        }

        /// <summary>
        /// A plain int with no matching enum declared here, so callers pass the raw number the
        /// firewall expects.
        /// </summary>
        [System.Runtime.InteropServices.DispId(16)]
        int Profiles {
            [System.Runtime.InteropServices.DispIdAttribute(16)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(16)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            set;
        }

        /// <summary>
        /// Takes NET_FW_ACTION_ directly: 0 blocks matching traffic and 1 allows it.
        /// </summary>
        [System.Runtime.InteropServices.DispId(18)]
        NetFwTypeLib.NET_FW_ACTION_ Action {
            [System.Runtime.InteropServices.DispIdAttribute(18)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(18)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            set;
        }
    }

    /// <summary>
    /// COM binding to the firewall's rule collection; only Add is declared.
    /// </summary>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwRules {
        /// <summary>
        /// DispId 2 selects Add on the collection, and the rule is passed in as a COM interface
        /// pointer.
        /// </summary>
        [System.Runtime.InteropServices.DispId(2)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void Add([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] NetFwTypeLib.INetFwRule rule);
    }

    /// <summary>
    /// TCP and UDP use their standard IP protocol numbers, and 256, outside the 0 to 255 range of
    /// those numbers, stands for any protocol.
    /// </summary>
    public enum NET_FW_IP_PROTOCOL_ {
        NET_FW_IP_PROTOCOL_TCP = 6,
        NET_FW_IP_PROTOCOL_UDP = 17,
        NET_FW_IP_PROTOCOL_ANY = 256,
    }

    /// <summary>
    /// 1 and 2 are the two directions, and NET_FW_RULE_DIR_MAX, 3, is one past the last of them.
    /// </summary>
    public enum NET_FW_RULE_DIRECTION_ {
        NET_FW_RULE_DIR_IN = 1,
        NET_FW_RULE_DIR_OUT = 2,
        NET_FW_RULE_DIR_MAX = 3,
    }

    /// <summary>
    /// BLOCK is 0, so a NET_FW_ACTION_ left at its default value means block; NET_FW_ACTION_MAX, 2,
    /// is one past ALLOW.
    /// </summary>
    public enum NET_FW_ACTION_ {
        NET_FW_ACTION_BLOCK = 0,
        NET_FW_ACTION_ALLOW = 1,
        NET_FW_ACTION_MAX = 2,
    }
}
