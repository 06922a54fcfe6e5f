using System;
using System.Text;
using Xunit;
using ZalnoNo.Data.DTC;
using ZalnoNo.Data.Support.UDA;

// Plays the coordinator through Module's entry points, and the caller's switch, logging each call.
public unsafe class ModuleTests : XASwitch
{
    string last;
    OPLXID[] recovered;
    int code;

    public ModuleTests() => XAProvider.xasw = this;

    int Log(string call, object arg, int r, int f)
    {
        if (arg is OPLXID x)
            arg = $"{x.FormatId}/{x.GtridLength}/{x.BqualLength}/{Encoding.ASCII.GetString(x.Data)}";
        last = $"{call} {arg} {r} {f}";
        return ++code;
    }

    public int xa_open(string i, int r, int f) => Log("open", i, r, f);
    public int xa_close(string i, int r, int f) => Log("close", i, r, f);
    public int xa_start(OPLXID x, int r, int f) => Log("start", x, r, f);
    public int xa_end(OPLXID x, int r, int f) => Log("end", x, r, f);
    public int xa_rollback(OPLXID x, int r, int f) => Log("rollback", x, r, f);
    public int xa_prepare(OPLXID x, int r, int f) => Log("prepare", x, r, f);
    public int xa_commit(OPLXID x, int r, int f) => Log("commit", x, r, f);
    public int xa_forget(OPLXID x, int r, int f) => Log("forget", x, r, f);

    public int xa_recover(out OPLXID[] xids, int count, int r, int f)
    {
        Log("recover", count, r, f);
        xids = recovered;
        return recovered?.Length ?? -3;
    }

    [Fact]
    public void OpenAndClose()
    {
        fixed (byte* info = "DSN=sales\0"u8)
        {
            Assert.Equal(1, Module.XaOpen((sbyte*)info, 3, 4));
            Assert.Equal("open DSN=sales 3 4", last);
            Assert.Equal(2, Module.XaClose((sbyte*)info, 5, 6));
            Assert.Equal("close DSN=sales 5 6", last);
        }
    }

    [Fact]
    public void BranchCallsGetTheConvertedXid()
    {
        var xid = new xid_t { formatID = 7, gtrid_length = 5, bqual_length = 2 };
        Encoding.ASCII.GetBytes("gtridbq", new Span<byte>(xid.data, 128));
        var names = new[] { "start", "end", "prepare", "commit", "rollback", "forget" };
        delegate*<xid_t*, int, int, int>[] calls =
            { &Module.XaStart, &Module.XaEnd, &Module.XaPrepare, &Module.XaCommit, &Module.XaRollback, &Module.XaForget };
        for (int i = 0; i < calls.Length; i++)
        {
            Assert.Equal(i + 1, calls[i](&xid, 3, 4));
            Assert.Equal(names[i] + " 7/5/2/gtridbq 3 4", last);
        }
    }

    [Fact]
    public void RecoverWritesConsecutiveRecords()
    {
        recovered = new[] { new OPLXID(1, 2, 1, "abc"u8.ToArray()), new OPLXID(9, 1, 0, "d"u8.ToArray()) };
        var xids = new xid_t[3];
        fixed (xid_t* p = xids)
        {
            Assert.Equal(2, Module.XaRecover(p, 3, 5, 6));
            Assert.Equal((1, 2, 1, (byte)'c'), (p->formatID, p->gtrid_length, p->bqual_length, p->data[2]));
            Assert.Equal((9, 1, 0, (byte)'d'), (p[1].formatID, p[1].gtrid_length, p[1].bqual_length, p[1].data[0]));
        }
        Assert.Equal(0, xids[2].formatID);
    }

    [Fact]
    public void RecoverErrorLeavesTheArrayAndEmptyXidGivesEmptyData()
    {
        var xid = new xid_t { formatID = 4 };
        Assert.Equal(-3, Module.XaRecover(&xid, 1, 0, 0));
        Assert.Equal("recover 1 0 0", last);
        Assert.Equal(4, xid.formatID);
        Module.XaForget(&xid, 0, 0);
        Assert.Equal("forget 4/0/0/ 0 0", last);
    }
}
