/*
 * Checks the opcode walker and the Tool queries on small graphs built by hand. Opcode makes a data
 * object with an address and a flags word. Link adds children in the given order, which carries
 * meaning: a conditional's first child is its false branch and its second child the true one. Walk
 * resets a walker, drains it and returns the addresses it yielded. Results are compared as address
 * arrays, so every check also fixes the order of the output.
 */
using System.Collections.Generic;
using System.Linq;
using torneTec.EIF.Dataobject.Definitions.Opcode;
using torneTec.EIF.Tools.Opcode;
using TorneTec.Hbc.Data;
using Xunit;
using WalkerFlags = torneTec.EIF.Tools.Opcode.OpcodeInterator.OpcodeWalkerFlags;

public class OpcodeToolsTests
{
    const uint Movable = 0x1000000;
    /// <summary>
    /// Under this bit, GetRelatedOpcodes follows only an opcode's second child.
    /// </summary>
    const uint FollowSecond = 0x1000;

    readonly Access access = new Access();
    readonly Container handle = new Container();
    readonly Container flags = new Container();
    readonly IRelationAccessor relation;
    readonly IDataAccessor<ulong> address;
    readonly IDataAccessor<uint> flagsWord;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from an empty store, an
    /// empty Handle and empty flags.
    /// </summary>
    public OpcodeToolsTests()
    {
        handle.Set(access);
        handle.Set("AccessBase", access);
        relation = access.DataAspect.GetRelationAccessor("torneTec_EIF_Datahandler_Opcode", handle);
        address = access.DataAspect.GetDataAccessor<ulong>("Address");
        flagsWord = access.DataAspect.GetDataAccessor<uint>("Flags");
    }

    IObjectBase Opcode(ulong at, uint word = 0)
    {
        var opcode = access.DataAspect.GetGenerator<IObjectBase>("torneTec_EIF_Datahandler_Opcode", handle, flags).Create();
        address.SetValue(opcode, at);
        flagsWord.SetValue(opcode, word);
        return opcode;
    }

    void Link(IObjectBase parent, params IObjectBase[] children)
    {
        foreach (var child in children)
            relation.Add(parent, child);
    }

    ulong[] Addresses(IEnumerable<IObjectBase> opcodes) => opcodes.Select(address.GetValue).ToArray();

    ulong[] Walk(IObjectBase start, WalkerFlags walkerFlags)
    {
        IEnumerator<IObjectBase> walk = new OpcodeInterator(handle, start, walkerFlags, flags);
        var result = new List<IObjectBase>();
        walk.Reset();
        while (walk.MoveNext())
            result.Add(walk.Current);
        return Addresses(result);
    }

    // A (0, conditional) has children B (1, false) then C (2, true); both lead to D (3), D to E (4).
    IObjectBase[] Diamond(uint word = 0)
    {
        var o = new[] { Opcode(0, (uint)Flags.Conditional), Opcode(1, word), Opcode(2, word), Opcode(3, word), Opcode(4) };
        Link(o[0], o[1], o[2]);
        Link(o[1], o[3]);
        Link(o[2], o[3]);
        Link(o[3], o[4]);
        return o;
    }

    [Fact]
    public void WalkFollowsTheBranchesItIsAskedFor()
    {
        var a = Diamond()[0];

        // The start is never yielded. With both branches, the false one (1) comes before the true
        // one (2), and the join 3 is listed once.
        Assert.Equal(new ulong[] { 1, 2, 3, 4 }, Walk(a, WalkerFlags.ProcessConditions));
        Assert.Equal(new ulong[] { 1, 3, 4 }, Walk(a, WalkerFlags.ProcessFalseCondition));
        Assert.Equal(new ulong[] { 2, 3, 4 }, Walk(a, WalkerFlags.ProcessTrueCondition));
    }

    [Fact]
    public void WalkEntersACallOnlyWithProcessFunctionsAndResetStartsAgain()
    {
        // 0 calls 1 and continues at 2; 3 has two children but is neither a call nor a conditional.
        var o = new[] { Opcode(0, (uint)Flags.SubCall), Opcode(1), Opcode(2), Opcode(3), Opcode(4), Opcode(5) };
        Link(o[0], o[1], o[2]);
        Link(o[2], o[3]);
        Link(o[3], o[4], o[5]);

        // With ProcessFunctions, the callee 1 comes before the continuation 2; without it, only 2
        // is yielded. The walk ends at 3, because 3 is neither a call nor a conditional, so its
        // two children 4 and 5 are not followed.
        Assert.Equal(new ulong[] { 1, 2, 3 }, Walk(o[0], WalkerFlags.ProcessFunctions));
        Assert.Equal(new ulong[] { 2, 3 }, Walk(o[0], 0));

        // Two steps yield 2 and then 3; after Reset, the first step yields 2 again.
        IEnumerator<IObjectBase> walk = new OpcodeInterator(handle, o[0], 0, flags);
        Assert.True(walk.MoveNext());
        Assert.True(walk.MoveNext());
        walk.Reset();
        Assert.True(walk.MoveNext());
        Assert.Same(o[2], walk.Current);
    }

    [Fact]
    public void MoveableOpcodesRunOverBothBranchesUpToTheFirstFixedOne()
    {
        var o = Diamond(Movable);
        var after = Opcode(5, Movable);
        Link(o[4], after);

        // E (4) has no Movable bit, so it ends the run, and the movable 5 behind it is not
        // reached. A is not listed, since it is the starting point and not movable.
        Assert.Equal(new ulong[] { 1, 2, 3 }, Addresses(new Tool(handle, flags).GetMoveableOpcodes(o[0])));
    }

    [Fact]
    public void OutsidersAreTheOpcodesOutsideTheGroupThatReferToIt()
    {
        var o = Diamond();
        var tool = new Tool(handle, flags);

        // With B and D as the group, A is an outsider by referring to B and C by referring to D. E
        // is a child of D, not a parent, so it does not count.
        Assert.Equal(new ulong[] { 0, 2 }, Addresses(tool.GetOutsiderOpcodes(new List<IObjectBase> { o[1], o[3] })));
        // One entry per reference: A refers to both members.
        Assert.Equal(new ulong[] { 0, 0 }, Addresses(tool.GetOutsiderOpcodes(new List<IObjectBase> { o[1], o[2] })));
    }

    [Fact]
    public void ConditionalSplitsIntoPathsUpToWhereTheyJoin()
    {
        var tool = new Tool(handle, flags);
        List<IObjectBase> listTrue = new List<IObjectBase>(), listFalse = new List<IObjectBase>();
        Tool.ConditionalFlags result;

        // If/else: the paths join at D, which is in neither list.
        var o = Diamond();
        // The true branch C (2) is passed before the false branch B (1).
        var joins = tool.GetNextOpcodeConditional(o[0], o[2], o[1], new List<IObjectBase>(), listTrue, listFalse, out result);
        Assert.Equal(new ulong[] { 3 }, Addresses(joins));
        Assert.Equal(Tool.ConditionalFlags.OpcodeAvailTrue | Tool.ConditionalFlags.OpcodeAvailFalse, result);
        Assert.Equal(new ulong[] { 2 }, Addresses(listTrue));
        Assert.Equal(new ulong[] { 1 }, Addresses(listFalse));

        // The true path calls from T (12): it parks S (14) and follows T2 (13); the false path F (11)
        // reaches S first, so S is the join.
        IObjectBase a = Opcode(10, (uint)Flags.Conditional), f = Opcode(11), t = Opcode(12, (uint)Flags.SubCall), t2 = Opcode(13), s = Opcode(14);
        Link(a, f, t);
        Link(t, t2, s);
        Link(f, s);
        listTrue.Clear();
        listFalse.Clear();
        joins = tool.GetNextOpcodeConditional(a, t, f, new List<IObjectBase>(), listTrue, listFalse, out result);
        Assert.Equal(new ulong[] { 14 }, Addresses(joins));
        Assert.Equal(Tool.ConditionalFlags.OpcodeAvailTrue | Tool.ConditionalFlags.OpcodeAvailFalse, result);
        // T2 has no children, so the true path ends with it, and the parked S is not added to
        // listTrue.
        Assert.Equal(new ulong[] { 12, 13 }, Addresses(listTrue));
        Assert.Equal(new ulong[] { 11 }, Addresses(listFalse));

        // The true path loops back to the condition, which becomes the continue point.
        IObjectBase c = Opcode(20, (uint)Flags.Conditional), ff = Opcode(21), tt = Opcode(22), x = Opcode(23);
        Link(c, ff, tt);
        Link(tt, c);
        Link(ff, x);
        listTrue.Clear();
        listFalse.Clear();
        joins = tool.GetNextOpcodeConditional(c, tt, ff, new List<IObjectBase>(), listTrue, listFalse, out result);
        Assert.Equal(new ulong[] { 20 }, Addresses(joins));
        // Only the loop bit is set, with neither Avail bit. The false path runs on through 21 to
        // 23, which has no children.
        Assert.Equal(Tool.ConditionalFlags.ConditionLoopTrue, result);
        Assert.Equal(new ulong[] { 22 }, Addresses(listTrue));
        Assert.Equal(new ulong[] { 21, 23 }, Addresses(listFalse));

        // Both branches to the same opcode: nothing to split.
        joins = tool.GetNextOpcodeConditional(c, x, x, new List<IObjectBase>(), new List<IObjectBase>(), new List<IObjectBase>(), out result);
        Assert.Empty(joins);
        Assert.Equal((Tool.ConditionalFlags)0, result);
    }

    [Fact]
    public void RelatedOpcodesComeBackInAddressOrder()
    {
        // Found in the order 0, 3, 2, 1.
        IObjectBase a = Opcode(0), b = Opcode(3), c = Opcode(1), d = Opcode(2);
        Link(a, b, c);
        Link(b, d);
        Link(c, d);

        // The result is sorted by Address. D (2) is reached from both B and C but appears only
        // once, and the start A is included.
        Assert.Equal(new ulong[] { 0, 1, 2, 3 }, Addresses(new Tool(handle, flags).GetRelatedOpcodes(a)));
    }

    [Fact]
    public void RelatedOpcodesFollowOnlyTheSecondChildUnderBit0x1000()
    {
        IObjectBase a = Opcode(0, FollowSecond), b = Opcode(1), c = Opcode(2);
        Link(a, b, c);

        // A itself is listed, but its first child B is skipped.
        Assert.Equal(new ulong[] { 0, 2 }, Addresses(new Tool(handle, flags).GetRelatedOpcodes(a)));
    }

    [Fact]
    public void HandleEntriesWinOverTheDataAspect()
    {
        // In the Handle: a relation that links only A to C, and addresses that put C first.
        var own = access.DataAspect.GetRelationAccessor("Own", handle);
        var ownAddress = access.DataAspect.GetDataAccessor<ulong>("OwnAddress");
        // The test's own relation and address accessor go into the Handle. The diamond is still
        // built in the shared relation.
        handle.Set("torneTec_EIF_Opcode", own);
        handle.Set("Address", ownAddress);
        var o = Diamond();
        own.Add(o[0], o[2]);
        ownAddress.SetValue(o[0], 9);
        ownAddress.SetValue(o[2], 8);

        // Only A and C come back, so the diamond's links in the shared relation are ignored. C
        // comes first because OwnAddress gives it 8 against A's 9.
        Assert.Equal(new[] { o[2], o[0] }, new Tool(handle, flags).GetRelatedOpcodes(o[0]));
    }
}
