namespace torneTec.EIF.Dataobject.Definitions.Opcode
{
    using System;

    /// <summary>
    /// Bits of an opcode's flags word. SubCall is the bit on which the second child is set aside
    /// and the first followed; Conditional marks an opcode whose two children are its branches.
    /// </summary>
    [Flags]
    public enum Flags : uint
    {
        Conditional = 0x2000,
        SubCall = 0x4000,
    }
}
