using System.Runtime.InteropServices;

// The coordinator's native XID record, 140 bytes.
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct xid_t
{
    public int formatID;
    public int gtrid_length;
    public int bqual_length;
    public fixed byte data[128];
}
