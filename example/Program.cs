/*
 * Builds a small opcode graph in the in-memory store and prints what the walker and the Tool
 * queries return for it, as hex addresses. Opcodes are data objects with an Address and a flags
 * word. They are linked parent to child through one named relation. The tools reach the store and
 * its accessors through the Handle container, so the Access is put there before any tool is
 * created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using torneTec.EIF.Dataobject.Definitions.Opcode;
using torneTec.EIF.Tools.Opcode;
using TorneTec.Hbc.Data;

// The store and the Handle that the tools read it through.
var access = new Access();
var handle = new Container();
// Stored under its type's full name, which is the key that Get<Access>() reads, and again under
// the key AccessBase.
handle.Set(access);
handle.Set("AccessBase", access);
var flags = new Container();

var opcodes = access.DataAspect.GetGenerator<IObjectBase>("torneTec_EIF_Datahandler_Opcode", handle, flags);
var relation = access.DataAspect.GetRelationAccessor("torneTec_EIF_Datahandler_Opcode", handle);
// The DataAspect hands out one accessor per name, so the Tool's own lookup of Address reads the
// values set here.
var address = access.DataAspect.GetDataAccessor<ulong>("Address");
var flagsWord = access.DataAspect.GetDataAccessor<uint>("Flags");

IObjectBase Opcode(ulong at, uint word = 0)
{
    var opcode = opcodes.Create();
    address.SetValue(opcode, at);
    flagsWord.SetValue(opcode, word);
    return opcode;
}

// Each address is printed as at least two hex digits, so 16 shows as 10.
string Show(IEnumerable<IObjectBase> list) => string.Join(" ", list.Select(o => address.GetValue(o).ToString("X2")));

// 00 -> 01 -> 02 (01 and 02 movable) -> 03, a conditional: false path 04, true path 05.
// 05 calls the function at 10 and continues at 06; both paths join at 07, which leads to 08.
const uint Movable = 0x1000000;
var entry = Opcode(0x00, Movable);
var move1 = Opcode(0x01, Movable);
var move2 = Opcode(0x02, Movable);
var condition = Opcode(0x03, (uint)Flags.Conditional);
var pathFalse = Opcode(0x04);
var call = Opcode(0x05, (uint)Flags.SubCall);
var afterCall = Opcode(0x06);
var join = Opcode(0x07);
var exit = Opcode(0x08);
var function = Opcode(0x10);

// Children keep the order they are added in. A conditional's first child is its false branch and
// its second child the true one. A call's first child is the one followed, and its second child is
// set aside.
relation.Add(entry, move1);
relation.Add(move1, move2);
relation.Add(move2, condition);
relation.Add(condition, pathFalse);
relation.Add(condition, call);
relation.Add(pathFalse, join);
relation.Add(call, function);
relation.Add(call, afterCall);
relation.Add(afterCall, join);
relation.Add(join, exit);

var tool = new Tool(handle, flags);

IEnumerator<IObjectBase> walk = new OpcodeInterator(handle, entry,
    OpcodeInterator.OpcodeWalkerFlags.ProcessFunctions | OpcodeInterator.OpcodeWalkerFlags.ProcessConditions, flags);
var walked = new List<IObjectBase>();
walk.Reset();
while (walk.MoveNext())
    walked.Add(walk.Current);
Console.WriteLine($"walk from 00:             {Show(walked)}");

Console.WriteLine($"movable after 00:         {Show(tool.GetMoveableOpcodes(entry))}");
Console.WriteLine($"outsiders of 07 08:       {Show(tool.GetOutsiderOpcodes(new List<IObjectBase> { join, exit }))}");

var listTrue = new List<IObjectBase>();
var listFalse = new List<IObjectBase>();
// The true branch (05) is passed before the false one (04); listTrue and listFalse are filled in
// by the call.
var joins = tool.GetNextOpcodeConditional(condition, call, pathFalse, new List<IObjectBase>(), listTrue, listFalse, out var conditionalFlags);
Console.WriteLine($"conditional 03 joins at:  {Show(joins)} ({conditionalFlags})");
Console.WriteLine($"  true path:              {Show(listTrue)}");
Console.WriteLine($"  false path:             {Show(listFalse)}");

Console.WriteLine($"related to 00:            {Show(tool.GetRelatedOpcodes(entry))}");
