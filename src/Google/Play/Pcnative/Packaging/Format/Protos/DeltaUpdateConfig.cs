// The changes a delta update makes to the installed files (patch/DeltaUpdateConfig.pb in a .wpk);
// hand-written on the protobuf runtime.
using Google.Protobuf;
using Google.Protobuf.Collections;

namespace Google.Play.Pcnative.Packaging.Format.Protos
{
    /// <summary>
    /// Holds three independent lists, and each list is written as repeated entries of its own field
    /// number (1 patch, 2 delete, 3 move). MergeFrom appends entries in the order read, so the
    /// order within a list survives a round trip. Order across lists does not, because WriteTo
    /// writes every patch entry before any delete or move entry.
    /// </summary>
    public sealed class DeltaUpdateConfig : IMessage<DeltaUpdateConfig>
    {
        public static MessageParser<DeltaUpdateConfig> Parser { get; } = new(() => new DeltaUpdateConfig());

        public RepeatedField<PatchOperation> PatchOperation { get; } = new();
        public RepeatedField<DeleteOperation> DeleteOperation { get; } = new();
        public RepeatedField<MoveOperation> MoveOperation { get; } = new();

        /// <summary>
        /// Copies by writing and reparsing the wire bytes, so the copy shares no nested message or
        /// list with this one.
        /// </summary>
        public DeltaUpdateConfig Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            PatchOperation.ForEach(operation => output.WriteMessage(1, operation));
            DeleteOperation.ForEach(operation => output.WriteMessage(2, operation));
            MoveOperation.ForEach(operation => output.WriteMessage(3, operation));
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            // ReadTag returns 0 at the end of the input, which ends the loop.
            while ((tag = input.ReadTag()) != 0)
            {
                // A protobuf tag is the field number shifted left three bits plus the wire type,
                // so tag >> 3 is the field number. For example, tag 26 (field 3, length-delimited)
                // gives 3 and lands in the move case.
                switch (tag >> 3)
                {
                    case 1: PatchOperation.Add(input.ReadMessage(Protos.PatchOperation.Parser)); break;
                    case 2: DeleteOperation.Add(input.ReadMessage(Protos.DeleteOperation.Parser)); break;
                    case 3: MoveOperation.Add(input.ReadMessage(Protos.MoveOperation.Parser)); break;
                    // Unknown field numbers are skipped and not stored, so they are lost on Clone
                    // or when the message is written again.
                    default: input.SkipLastField(); break;
                }
            }
        }
    }

    /// <summary>
    /// Patches the installed file at the source path with the patch file (relative to the patch
    /// folder).
    /// </summary>
    public sealed class PatchOperation : IMessage<PatchOperation>
    {
        public static MessageParser<PatchOperation> Parser { get; } = new(() => new PatchOperation());

        public string SourcePath { get; set; } = "";
        public string PatchFilePath { get; set; } = "";

        public PatchOperation Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            // The two paths are written as fields 1 and 2 and read back by the same numbers in
            // MergeFrom, so the two methods must change together.
            output.WriteString(1, SourcePath);
            output.WriteString(2, PatchFilePath);
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    // A field that repeats overwrites the earlier value, so the last SourcePath
                    // read wins.
                    case 1: SourcePath = input.ReadString(); break;
                    case 2: PatchFilePath = input.ReadString(); break;
                    default: input.SkipLastField(); break;
                }
            }
        }
    }

    /// <summary>
    /// Names one installed file by SourcePath alone. If the field is absent, the empty-string
    /// default remains.
    /// </summary>
    public sealed class DeleteOperation : IMessage<DeleteOperation>
    {
        public static MessageParser<DeleteOperation> Parser { get; } = new(() => new DeleteOperation());

        public string SourcePath { get; set; } = "";

        public DeleteOperation Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteString(1, SourcePath);
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    case 1: SourcePath = input.ReadString(); break;
                    default: input.SkipLastField(); break;
                }
            }
        }
    }

    /// <summary>
    /// Field 1 is the path the file is moved from and field 2 is where it goes. The
    /// FileOperations.MoveOp record takes them in the opposite order, destination first.
    /// </summary>
    public sealed class MoveOperation : IMessage<MoveOperation>
    {
        public static MessageParser<MoveOperation> Parser { get; } = new(() => new MoveOperation());

        public string SourcePath { get; set; } = "";
        public string DestinationPath { get; set; } = "";

        public MoveOperation Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteString(1, SourcePath);
            output.WriteString(2, DestinationPath);
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    case 1: SourcePath = input.ReadString(); break;
                    case 2: DestinationPath = input.ReadString(); break;
                    default: input.SkipLastField(); break;
                }
            }
        }
    }
}
