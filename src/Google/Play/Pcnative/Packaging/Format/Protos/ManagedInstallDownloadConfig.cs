// The package's install configuration (ManagedInstallDownloadConfig.pb in a .wpk); hand-written on
// the protobuf runtime. A oneof keeps its value in one field, and each case's number is its field
// number.
using Google.Protobuf;
using Google.Protobuf.Collections;

namespace Google.Play.Pcnative.Packaging.Format.Protos
{
    /// <summary>
    /// Holds the top-level install configuration: per-file attributes (field 1), install and
    /// uninstall steps (field 2), and the launcher's path and arguments (fields 3 and 4). Parsing
    /// follows the same loop as every message here: read tags until 0, switch on tag &gt;&gt; 3,
    /// and skip unknown fields.
    /// </summary>
    public sealed class ManagedInstallDownloadConfig : IMessage<ManagedInstallDownloadConfig>
    {
        public static MessageParser<ManagedInstallDownloadConfig> Parser { get; } = new(() => new ManagedInstallDownloadConfig());

        public RepeatedField<FileAttribute> FileAttributes { get; } = new();
        /// <summary>
        /// Has no initializer, so this stays null until a field-2 message is read or a value is
        /// set.
        /// </summary>
        public LifecycleOperations LifecycleOperations { get; set; }
        /// <summary>
        /// The launcher's path relative to the install base folder, and its arguments.
        /// </summary>
        public string LauncherPath { get; set; } = "";
        /// <summary>
        /// Each argument is a separate field-4 entry, and MergeFrom appends them in the order read,
        /// so argument order is kept.
        /// </summary>
        public RepeatedField<string> LauncherArguments { get; } = new();

        /// <summary>
        /// Copies by serializing and reparsing, so the copy shares no FileAttribute or
        /// LifecycleOperations instance with this one.
        /// </summary>
        public ManagedInstallDownloadConfig Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            FileAttributes.ForEach(attribute => output.WriteMessage(1, attribute));
            output.WriteMessage(2, LifecycleOperations);
            output.WriteString(3, LauncherPath);
            LauncherArguments.ForEach(argument => output.WriteString(4, argument, always: true));
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    case 1: FileAttributes.Add(input.ReadMessage(FileAttribute.Parser)); break;
                    // A repeated field 2 replaces the earlier LifecycleOperations rather than
                    // merging the two, so only the last one's install and uninstall lists survive.
                    case 2: LifecycleOperations = input.ReadMessage(LifecycleOperations.Parser); break;
                    case 3: LauncherPath = input.ReadString(); break;
                    case 4: LauncherArguments.Add(input.ReadString()); break;
                    default: input.SkipLastField(); break;
                }
            }
        }
    }

    /// <summary>
    /// Wraps one relative file path. FileAttribute, ExecuteFile and RegisterFirewallException each
    /// name their file through it.
    /// </summary>
    public sealed class FileIdentifier : IMessage<FileIdentifier>
    {
        public static MessageParser<FileIdentifier> Parser { get; } = new(() => new FileIdentifier());

        public string RelativeFilePath { get; set; } = "";

        public FileIdentifier Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteString(1, RelativeFilePath);
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    case 1: RelativeFilePath = input.ReadString(); break;
                    default: input.SkipLastField(); break;
                }
            }
        }
    }

    /// <summary>
    /// Pairs a file with one attribute. The attribute is written as its int32 enum number (0
    /// unspecified, 1 skip update).
    /// </summary>
    public sealed class FileAttribute : IMessage<FileAttribute>
    {
        public static MessageParser<FileAttribute> Parser { get; } = new(() => new FileAttribute());

        public FileIdentifier FileIdentifier { get; set; }
        public Types.Attribute Attribute { get; set; }

        public FileAttribute Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteMessage(1, FileIdentifier);
            output.WriteInt32(2, (int)Attribute);
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    case 1: FileIdentifier = input.ReadMessage(FileIdentifier.Parser); break;
                    // ReadEnum returns the raw number, and the cast keeps it even when no member
                    // matches, so an unknown value such as 7 is stored as (Attribute)7 rather than
                    // rejected.
                    case 2: Attribute = (Types.Attribute)input.ReadEnum(); break;
                    default: input.SkipLastField(); break;
                }
            }
        }

        public static class Types
        {
            /// <summary>
            /// Unspecified is 0, the value a FileAttribute holds before field 2 is read.
            /// </summary>
            public enum Attribute { Unspecified = 0, FileAttributeSkipUpdate = 1 }
        }
    }

    /// <summary>
    /// Install steps are field 1 and uninstall steps are field 2. Each list keeps the order in
    /// which its entries were read.
    /// </summary>
    public sealed class LifecycleOperations : IMessage<LifecycleOperations>
    {
        public static MessageParser<LifecycleOperations> Parser { get; } = new(() => new LifecycleOperations());

        public RepeatedField<InstallOperation> InstallOperations { get; } = new();
        public RepeatedField<UninstallOperation> UninstallOperations { get; } = new();

        public LifecycleOperations Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            InstallOperations.ForEach(operation => output.WriteMessage(1, operation));
            UninstallOperations.ForEach(operation => output.WriteMessage(2, operation));
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    case 1: InstallOperations.Add(input.ReadMessage(InstallOperation.Parser)); break;
                    case 2: UninstallOperations.Add(input.ReadMessage(UninstallOperation.Parser)); break;
                    default: input.SkipLastField(); break;
                }
            }
        }
    }

    /// <summary>
    /// Carries an identifier and an elevation flag beside a oneof of three step kinds. The step
    /// object lives in the single _operation field, and OperationCase records which kind it is.
    /// </summary>
    public sealed class InstallOperation : IMessage<InstallOperation>
    {
        public static MessageParser<InstallOperation> Parser { get; } = new(() => new InstallOperation());

        /// <summary>
        /// Holds whichever case is set. The typed properties expose it only when OperationCase
        /// matches.
        /// </summary>
        private IMessage _operation;

        public string OperationIdentifier { get; set; } = "";
        public bool RequiresElevation { get; set; }
        public OperationOneofCase OperationCase { get; private set; }

        public ExecuteFile ExecuteFile { get => Get<ExecuteFile>(OperationOneofCase.ExecuteFile); set => Set(OperationOneofCase.ExecuteFile, value); }
        public UpdateRegistry UpdateRegistry { get => Get<UpdateRegistry>(OperationOneofCase.UpdateRegistry); set => Set(OperationOneofCase.UpdateRegistry, value); }
        public RegisterFirewallException RegisterFirewallException { get => Get<RegisterFirewallException>(OperationOneofCase.RegisterFirewallException); set => Set(OperationOneofCase.RegisterFirewallException, value); }

        /// <summary>
        /// Each case's value is its field number: WriteTo writes _operation under
        /// (int)OperationCase, and MergeFrom's cases 3 to 5 set the matching property, so
        /// renumbering one side alone breaks the round trip.
        /// </summary>
        public enum OperationOneofCase { None = 0, ExecuteFile = 3, UpdateRegistry = 4, RegisterFirewallException = 5 }

        /// <summary>
        /// Returns null whenever another case is set, so reading ExecuteFile after UpdateRegistry
        /// was set yields null rather than a cast error.
        /// </summary>
        private T Get<T>(OperationOneofCase oneofCase) where T : class => OperationCase == oneofCase ? (T)_operation : null;

        /// <summary>
        /// Setting any case replaces the previous one. Setting null clears the oneof to None,
        /// whatever case was named.
        /// </summary>
        private void Set(OperationOneofCase oneofCase, IMessage value)
        {
            _operation = value;
            OperationCase = value == null ? OperationOneofCase.None : oneofCase;
        }

        public InstallOperation Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteString(1, OperationIdentifier);
            output.WriteBool(2, RequiresElevation);
            // For an UpdateRegistry step, the case value 4 becomes the field number, which matches
            // case 4 in MergeFrom.
            output.WriteMessage((int)OperationCase, _operation);
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    case 1: OperationIdentifier = input.ReadString(); break;
                    case 2: RequiresElevation = input.ReadBool(); break;
                    // If several step fields appear, each assignment replaces the last through
                    // Set, so the last one read wins and OperationCase follows it.
                    case 3: ExecuteFile = input.ReadMessage(ExecuteFile.Parser); break;
                    case 4: UpdateRegistry = input.ReadMessage(UpdateRegistry.Parser); break;
                    case 5: RegisterFirewallException = input.ReadMessage(RegisterFirewallException.Parser); break;
                    default: input.SkipLastField(); break;
                }
            }
        }
    }

    /// <summary>
    /// A oneof with the single case ExecuteFile (field 2), kept in its own typed field rather than
    /// a general slot.
    /// </summary>
    public sealed class UninstallOperation : IMessage<UninstallOperation>
    {
        public static MessageParser<UninstallOperation> Parser { get; } = new(() => new UninstallOperation());

        private ExecuteFile _executeFile;

        public bool RequiresElevation { get; set; }
        public OperationOneofCase OperationCase { get; private set; }

        public ExecuteFile ExecuteFile
        {
            get => OperationCase == OperationOneofCase.ExecuteFile ? _executeFile : null;
            set
            {
                _executeFile = value;
                OperationCase = value == null ? OperationOneofCase.None : OperationOneofCase.ExecuteFile;
            }
        }

        public enum OperationOneofCase { None = 0, ExecuteFile = 2 }

        public UninstallOperation Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteBool(1, RequiresElevation);
            output.WriteMessage(2, ExecuteFile);
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    case 1: RequiresElevation = input.ReadBool(); break;
                    case 2: ExecuteFile = input.ReadMessage(ExecuteFile.Parser); break;
                    default: input.SkipLastField(); break;
                }
            }
        }
    }

    /// <summary>
    /// Names the file to run through FileIdentifier and keeps its arguments as one string (field
    /// 2), unlike the launcher's list of separate arguments.
    /// </summary>
    public sealed class ExecuteFile : IMessage<ExecuteFile>
    {
        public static MessageParser<ExecuteFile> Parser { get; } = new(() => new ExecuteFile());

        public FileIdentifier FileIdentifier { get; set; }
        public string Arguments { get; set; } = "";

        public ExecuteFile Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteMessage(1, FileIdentifier);
            output.WriteString(2, Arguments);
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    case 1: FileIdentifier = input.ReadMessage(FileIdentifier.Parser); break;
                    case 2: Arguments = input.ReadString(); break;
                    default: input.SkipLastField(); break;
                }
            }
        }
    }

    /// <summary>
    /// Names a registry value by base key, subkey and value name. A oneof holds either a DWORD
    /// (field 4) or a string (field 5).
    /// </summary>
    public sealed class UpdateRegistry : IMessage<UpdateRegistry>
    {
        public static MessageParser<UpdateRegistry> Parser { get; } = new(() => new UpdateRegistry());

        /// <summary>
        /// Backing fields for the two value cases. Only the one named by ValueCase is read back.
        /// </summary>
        private uint _dwordValue;
        private string _stringValue;

        public Types.BaseKey BaseKey { get; set; }
        public string SubKey { get; set; } = "";
        public string ValueName { get; set; } = "";
        public ValueOneofCase ValueCase { get; private set; }

        public uint DwordValue
        {
            // Returns 0 when the string case, or no case, is set.
            get => ValueCase == ValueOneofCase.DwordValue ? _dwordValue : 0;
            set
            {
                _dwordValue = value;
                // Unlike StringValue, assigning here always selects the DWORD case, even for 0,
                // since a uint cannot be null.
                ValueCase = ValueOneofCase.DwordValue;
            }
        }

        public string StringValue
        {
            get => ValueCase == ValueOneofCase.StringValue ? _stringValue : "";
            set
            {
                _stringValue = value;
                // Null clears the value to None. The getter then returns an empty string, as it
                // does when the DWORD case is set.
                ValueCase = value == null ? ValueOneofCase.None : ValueOneofCase.StringValue;
            }
        }

        public enum ValueOneofCase { None = 0, DwordValue = 4, StringValue = 5 }

        public UpdateRegistry Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteInt32(1, (int)BaseKey);
            output.WriteString(2, SubKey);
            output.WriteString(3, ValueName);
            // Only the selected case is written, so the reader sees at most one of fields 4 and 5.
            if (ValueCase == ValueOneofCase.DwordValue)
            {
                // The uint is written as a 64-bit varint. For values under 2^32 that encoding
                // matches a 32-bit one byte for byte (300 is 0xAC 0x02 either way), so ReadUInt32
                // in MergeFrom reads it back.
                output.WriteUInt64(4, DwordValue, always: true);
            }
            if (ValueCase == ValueOneofCase.StringValue)
            {
                output.WriteString(5, StringValue, always: true);
            }
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    // Unknown key numbers survive the cast as plain numbers, as with
                    // FileAttribute's enum.
                    case 1: BaseKey = (Types.BaseKey)input.ReadEnum(); break;
                    case 2: SubKey = input.ReadString(); break;
                    case 3: ValueName = input.ReadString(); break;
                    case 4: DwordValue = input.ReadUInt32(); break;
                    case 5: StringValue = input.ReadString(); break;
                    default: input.SkipLastField(); break;
                }
            }
        }

        public static class Types
        {
            public enum BaseKey
            {
                /// <summary>
                /// Unspecified is the value BaseKey holds when field 1 is absent, since the
                /// property has no initializer and an enum defaults to 0.
                /// </summary>
                Unspecified = 0,
                ClassesRoot = 1,
                CurrentConfig = 2,
                CurrentUser = 3,
                LocalMachine = 4,
                PerformanceData = 5,
                Users = 6,
            }
        }
    }

    /// <summary>
    /// Names its file through FileIdentifier (field 1) and carries nothing else.
    /// </summary>
    public sealed class RegisterFirewallException : IMessage<RegisterFirewallException>
    {
        public static MessageParser<RegisterFirewallException> Parser { get; } = new(() => new RegisterFirewallException());

        public FileIdentifier FileIdentifier { get; set; }

        public RegisterFirewallException Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteMessage(1, FileIdentifier);
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    case 1: FileIdentifier = input.ReadMessage(FileIdentifier.Parser); break;
                    default: input.SkipLastField(); break;
                }
            }
        }
    }
}
