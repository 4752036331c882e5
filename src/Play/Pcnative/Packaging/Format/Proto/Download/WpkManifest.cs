// The package's file list (WpkManifest.pb in a .wpk), signed by the vendor; hand-written on the
// protobuf runtime.
using Google.Protobuf;
using Google.Protobuf.Collections;

namespace Play.Pcnative.Packaging.Format.Proto.Download
{
    /// <summary>
    /// Only field 1 is read and written, and it is repeated. WriteTo emits each entry as its own
    /// length-delimited field 1, in list order. MergeFrom appends every field 1 it meets, so
    /// merging two encodings joins their entry lists.
    /// </summary>
    public sealed class WpkManifest : IMessage<WpkManifest>
    {
        public static MessageParser<WpkManifest> Parser { get; } = new(() => new WpkManifest());

        public RepeatedField<WpkManifestEntry> ManifestEntry { get; } = new();

        /// <summary>
        /// Clone fully encodes and then parses again, so the copy holds new entry objects and none
        /// of the original's.
        /// </summary>
        public WpkManifest Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            ManifestEntry.ForEach(entry => output.WriteMessage(1, entry));
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            // ReadTag gives 0 at the end of the input, or at the end of the enclosing message when
            // read through ReadMessage, and that ends the loop.
            while ((tag = input.ReadTag()) != 0)
            {
                // Shifting away the three wire-type bits leaves the field number. For example, tag
                // 10 (field 1, length-delimited) gives 1.
                switch (tag >> 3)
                {
                    case 1: ManifestEntry.Add(input.ReadMessage(WpkManifestEntry.Parser)); break;
                    // Fields with other numbers are skipped, not kept, so a later WriteTo leaves
                    // them out.
                    default: input.SkipLastField(); break;
                }
            }
        }
    }

    /// <summary>
    /// One file: its path relative to the install root, its SHA-256 (base64) and its CRC-32C.
    /// </summary>
    public sealed class WpkManifestEntry : IMessage<WpkManifestEntry>
    {
        public static MessageParser<WpkManifestEntry> Parser { get; } = new(() => new WpkManifestEntry());

        public string FilePath { get; set; } = "";
        public string Sha256Hash { get; set; } = "";
        public uint Crc32C { get; set; }

        public WpkManifestEntry Clone() => Parser.ParseFrom(this.ToByteArray());

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteString(1, FilePath);
            output.WriteString(2, Sha256Hash);
            // All three fields are written even when empty or zero. The CRC always takes four
            // little-endian bytes (fixed32), not a varint.
            output.WriteFixed32(3, Crc32C);
        }

        public void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag >> 3)
                {
                    // If a field number appears twice, the last value read replaces the earlier
                    // one.
                    case 1: FilePath = input.ReadString(); break;
                    case 2: Sha256Hash = input.ReadString(); break;
                    case 3: Crc32C = input.ReadFixed32(); break;
                    default: input.SkipLastField(); break;
                }
            }
        }
    }
}
