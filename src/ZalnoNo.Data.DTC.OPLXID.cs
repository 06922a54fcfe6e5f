namespace ZalnoNo.Data.DTC
{
    // A managed XID: Data holds the global transaction id, then the branch qualifier.
    public class OPLXID(int formatId, int gtridLength, int bqualLength, byte[] data)
    {
        public int FormatId { get; } = formatId;
        public int GtridLength { get; } = gtridLength;
        public int BqualLength { get; } = bqualLength;
        public byte[] Data { get; } = data;
    }
}
