/*
 * Bridges unmanaged XA resource-manager callbacks to a managed switch. Each static method takes
 * raw pointers, converts them to managed strings or OPLXID values, and forwards them to the shared
 * XAProvider.xasw, returning its int result unchanged. XAProvider.xasw must be assigned before any
 * callback runs. ToOplXid and CopyToXid convert between the native xid_t layout and OPLXID, and
 * XaRecover uses CopyToXid to fill the caller's array.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using ZalnoNo.Data.DTC;
using ZalnoNo.Data.Support.UDA;

namespace ZalnoNo.Data.Support.UDA
{
    public class XAProvider
    {
        /// <summary>
        /// Shared switch that every Module callback dispatches to, so one instance serves all
        /// callers.
        /// </summary>
        public static XASwitch xasw;
    }
}

internal class Module
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int NativeEntry(void *p0, uint p1, void *p2);

    public static unsafe int XaOpen(sbyte* xa_info, int rmid, int flags)
    {
        // xa_info is read as a null-terminated byte string through the String(sbyte*) constructor.
        return XAProvider.xasw.xa_open(new String(xa_info), rmid, flags);
    }

    public static unsafe int XaClose(sbyte* xa_info, int rmid, int flags)
    {
        return XAProvider.xasw.xa_close(new String(xa_info), rmid, flags);
    }

    public static unsafe int XaStart(xid_t* xid, int rmid, int flags)
    {
        return XAProvider.xasw.xa_start(ToOplXid(xid), rmid, flags);
    }

    public static unsafe int XaEnd(xid_t* xid, int rmid, int flags)
    {
        return XAProvider.xasw.xa_end(ToOplXid(xid), rmid, flags);
    }

    public static unsafe int XaRollback(xid_t* xid, int rmid, int flags)
    {
        return XAProvider.xasw.xa_rollback(ToOplXid(xid), rmid, flags);
    }

    public static unsafe int XaPrepare(xid_t* xid, int rmid, int flags)
    {
        return XAProvider.xasw.xa_prepare(ToOplXid(xid), rmid, flags);
    }

    public static unsafe int XaCommit(xid_t* xid, int rmid, int flags)
    {
        return XAProvider.xasw.xa_commit(ToOplXid(xid), rmid, flags);
    }

    public static unsafe int XaRecover(xid_t* xids, int count, int rmid, int flags)
    {
        OPLXID[] xIDs;
        int result = XAProvider.xasw.xa_recover(out xIDs, count, rmid, flags);
        // Only a positive result is a count of recovered xids; zero or negative results are
        // returned without touching the caller's buffer.
        if (result > 0)
        {
            int i = 0;
            // Fills entries 0 to result-1 of the caller's contiguous xid_t array from xIDs, in
            // order.
            for (xid_t* xid = xids; i < result; xid++)
            {
                CopyToXid(xIDs[i], xid);
                i++;
            }
        }
        return result;
    }

    public static unsafe int XaForget(xid_t* xid, int rmid, int flags)
    {
        return XAProvider.xasw.xa_forget(ToOplXid(xid), rmid, flags);
    }

    public static unsafe OPLXID ToOplXid(xid_t* xid)
    {
        // data holds gtrid followed by bqual, so gtrid_length 4 and bqual_length 2 copy 6 bytes.
        int num = xid->gtrid_length + xid->bqual_length;
        byte[] array = new byte[num];
        array.Initialize();
        // When both lengths are zero, no copy is made and the array stays empty.
        if (num != 0)
        {
            IntPtr source = new IntPtr(xid->data);
            Marshal.Copy(source, array, 0, num);
        }
        return new OPLXID(xid->formatID, xid->gtrid_length, xid->bqual_length, array);
    }

    public static unsafe void CopyToXid(OPLXID oplXID, xid_t* xid)
    {
        xid->formatID = oplXID.FormatId;
        xid->gtrid_length = oplXID.GtridLength;
        int bqualLength = oplXID.BqualLength;
        xid->bqual_length = bqualLength;
        // Exactly gtrid plus bqual bytes of Data are written into the data buffer.
        int num = xid->gtrid_length + bqualLength;
        IntPtr destination = new IntPtr(xid->data);
        Marshal.Copy(oplXID.Data, 0, destination, num);
    }
}
