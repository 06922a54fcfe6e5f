/*
 * Tests Module's native entry points against Recorder installed as XAProvider.xasw. Recorder
 * flattens each call into Last and returns a rising counter. Each test therefore checks both the
 * arguments that reached the switch and that the switch's return code came back unchanged. xUnit
 * builds a new ModuleTests for each test, so each test starts with a fresh Recorder and counter.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;
using ZalnoNo.Data.DTC;
using ZalnoNo.Data.Support.UDA;

// The caller's switch: logs each call with its XID as text, returns a new code or the recovered XIDs.
public class Recorder : DispatchProxy
{
    public string Last;
    public OPLXID[] Recovered;
    int code;

    protected override object Invoke(MethodInfo method, object[] args)
    {
        // A null argument, such as the out array on entry to xa_recover, joins as empty text,
        // which gives a double space.
        Last = string.Join(" ", args.Prepend(method.Name).Select(arg => arg is OPLXID x
            ? $"{x.FormatId}/{x.GtridLength}/{x.BqualLength}/{Encoding.ASCII.GetString(x.Data)}" : arg));
        if (method.Name != "xa_recover")
            return ++code;
        args[0] = Recovered;
        // When Recovered is null, this returns -3 as an error code.
        return Recovered?.Length ?? -3;
    }
}

// Plays the coordinator through Module's entry points.
public unsafe class ModuleTests
{
    readonly Recorder rec = (Recorder)(XAProvider.xasw = DispatchProxy.Create<XASwitch, Recorder>());

    [Fact]
    public void OpenAndClose()
    {
        fixed (byte* info = "DSN=sales\0"u8)
        {
            Assert.Equal(1, Module.XaOpen((sbyte*)info, 3, 4));
            Assert.Equal("xa_open DSN=sales 3 4", rec.Last);
            Assert.Equal(2, Module.XaClose((sbyte*)info, 5, 6));
            Assert.Equal("xa_close DSN=sales 5 6", rec.Last);
        }
    }

    [Fact]
    public void BranchCallsGetTheConvertedXid()
    {
        var xid = new xid_t { formatID = 7, gtrid_length = 5, bqual_length = 2 };
        // Data comes through as exactly "gtridbq", so the expected text in Last shows that only
        // the 7 bytes of gtrid and bqual are carried over, not the whole 128-byte buffer.
        Encoding.ASCII.GetBytes("gtridbq", new Span<byte>(xid.data, 128));
        var names = "xa_start xa_end xa_prepare xa_commit xa_rollback xa_forget".Split();
        delegate*<xid_t*, int, int, int>[] calls =
            { &Module.XaStart, &Module.XaEnd, &Module.XaPrepare, &Module.XaCommit, &Module.XaRollback, &Module.XaForget };
        for (int i = 0; i < calls.Length; i++)
        {
            // Codes run from 1 to 6 because each call bumps the counter.
            Assert.Equal(i + 1, calls[i](&xid, 3, 4));
            Assert.Equal(names[i] + " 7/5/2/gtridbq 3 4", rec.Last);
        }
    }

    [Fact]
    public void RecoverWritesConsecutiveRecords()
    {
        rec.Recovered = new[] { new OPLXID(1, 2, 1, "abc"u8.ToArray()), new OPLXID(9, 1, 0, "d"u8.ToArray()) };
        var xids = new xid_t[3];
        fixed (xid_t* p = xids)
        {
            Assert.Equal(2, Module.XaRecover(p, 3, 5, 6));
            Assert.Equal((1, 2, 1, (byte)'c'), (p->formatID, p->gtrid_length, p->bqual_length, p->data[2]));
            Assert.Equal((9, 1, 0, (byte)'d'), (p[1].formatID, p[1].gtrid_length, p[1].bqual_length, p[1].data[0]));
        }
        // Only two records came back, so the third slot stays zeroed.
        Assert.Equal(0, xids[2].formatID);
    }

    [Fact]
    public void RecoverErrorLeavesTheArrayAndEmptyXidGivesEmptyData()
    {
        var xid = new xid_t { formatID = 4 };
        Assert.Equal(-3, Module.XaRecover(&xid, 1, 0, 0));
        Assert.Equal("xa_recover  1 0 0", rec.Last);
        Assert.Equal(4, xid.formatID);
        Module.XaForget(&xid, 0, 0);
        Assert.Equal("xa_forget 4/0/0/ 0 0", rec.Last);
    }
}
