/*
 * Drives the library from the command line. It installs a printing switch and opens with the first
 * argument as the info string. It then starts, ends and prepares one branch for each further
 * argument, recovers the prepared branches through Module, commits the first record, rolls back
 * the rest and closes. Switch keeps the XIDs it prepared so that the recover call can hand them
 * back.
 */
#:project ../src/ZalnoNo.Data.Support.UDA.csproj
#:property AllowUnsafeBlocks=true
#:property PublishAot=false
#:property Nullable=disable
// Plays the coordinator, which calls Module's entry points, and the data provider, whose Switch answers.
using System.Reflection;
using System.Text;
using ZalnoNo.Data.DTC;
using ZalnoNo.Data.Support.UDA;

unsafe
{
    // This must run before any Module call, because those calls reach the provider through this
    // switch.
    XAProvider.xasw = DispatchProxy.Create<XASwitch, Switch>();
    xid_t* recovered = stackalloc xid_t[8];
    fixed (byte* info = Encoding.ASCII.GetBytes(args[0] + "\0"))
    {
        Console.WriteLine($"XaOpen {Module.XaOpen((sbyte*)info, 1, 0)}");
        foreach (var gtrid in args[1..])
        {
            // An argument "tx1" gives data "tx1b1", with gtrid_length 3 and bqual_length 2.
            var xid = new xid_t { formatID = 1, gtrid_length = gtrid.Length, bqual_length = 2 };
            Encoding.ASCII.GetBytes(gtrid + "b1", new Span<byte>(xid.data, 128));
            Console.WriteLine($"XaStart {Module.XaStart(&xid, 1, 0)}, XaEnd {Module.XaEnd(&xid, 1, 0)}, XaPrepare {Module.XaPrepare(&xid, 1, 0)}");
        }
        int count = Module.XaRecover(recovered, 8, 1, 0);
        Console.WriteLine($"XaRecover {count}");
        for (int i = 0; i < count; i++)
        {
            Console.WriteLine($"record {i}: {Switch.Text(Module.ToOplXid(recovered + i))}");
            Console.WriteLine(i == 0 ? $"XaCommit {Module.XaCommit(recovered, 1, 0)}" : $"XaRollback {Module.XaRollback(recovered + i, 1, 0)}");
        }
        Console.WriteLine($"XaClose {Module.XaClose((sbyte*)info, 1, 0)}");
    }
}

// The data provider's XASwitch: prints each call, answers XA_OK (0) and recovers the branches it prepared.
public class Switch : DispatchProxy
{
    /// <summary>
    /// Grows with every xa_prepare and is not cleared, so recover returns the branches in the order
    /// they were prepared.
    /// </summary>
    readonly List<OPLXID> prepared = new();

    public static string Text(OPLXID xid) => $"{xid.FormatId} {Encoding.ASCII.GetString(xid.Data).Insert(xid.GtridLength, " ")}";

    protected override object Invoke(MethodInfo method, object[] args)
    {
        Console.WriteLine($"  {method.Name} {(args[0] is OPLXID xid ? Text(xid) : args[0] ?? args[1])}");
        if (method.Name == "xa_prepare")
            prepared.Add((OPLXID)args[0]);
        if (method.Name != "xa_recover")
            return 0;
        args[0] = prepared.Take((int)args[1]).ToArray();
        return ((OPLXID[])args[0]).Length;
    }
}
