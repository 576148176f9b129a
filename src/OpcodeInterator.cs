/*
 * Walks a graph of opcodes as an enumerator, starting from a given first opcode and following the
 * opcode-to-opcode relation. Each MoveNext reads the children of the current opcode. A single
 * child is followed directly. Two children are split, using the opcode's stored flags, into a
 * sub-call or a conditional branch, and the targets not taken now go onto a shared post-process
 * list. When no direct step is possible, the walk resumes from that list, skipping visited
 * opcodes, and it ends once the list is empty.
 */
using System.Collections;

namespace torneTec.EIF.Tools.Opcode
{
    using System;
    using System.Collections.Generic;

    using torneTec.EIF.Dataobject.Definitions.Opcode;
    using TorneTec.Hbc.Data;

    public class OpcodeInterator : IEnumerator<IObjectBase>
    {
        private Container Handle; // Local copy of provided global handle
        private Container Flags;

        private Access Access;
        private IRelationAccessor iRelOpcode2Opcode;
        private IRelationAccessor iRelOpcode2OpcodeInverse;
        private IDataAccessor<uint> iDatFlags;
        private IDataAccessor<ulong> iDatAddress;

        /// <summary>
        /// Starts true, so the first MoveNext rebuilds all walker state through ResetPerform before
        /// it steps.
        /// </summary>
        private bool ResetFlag = true;

        private Tool OpcodeTool;

        #region Walker Flags
        [Flags]
        public enum OpcodeWalkerFlags
        {
            /// <summary>
            /// Bit flags. ProcessConditions sets both branch bits, so both targets of a conditional
            /// get queued.
            /// </summary>
            ProcessFunctions = 0x1,
            ProcessTrueCondition = 0x2,
            ProcessFalseCondition = 0x4,
            ProcessConditions = ProcessTrueCondition | ProcessFalseCondition,
        }
        #endregion
        #region Walker
        internal readonly IObjectBase iObjectOpcodeFirst;
        internal IObjectBase iObjectOpcodeCurrent;
        internal OpcodeWalkerFlags WalkerFlags;
        internal IObjectBase iObjectPreprocessContinue;
        #endregion
        #region Walker containers
        internal List<IObjectBase> iObjectOpcodesPreprocess = new List<IObjectBase>();
        /// <summary>
        /// Holds opcodes entered through SetNextInstruction. A direct step or a resume from the
        /// list skips any opcode found here.
        /// </summary>
        internal List<IObjectBase> iObjectOpcodesProcessed = new List<IObjectBase>();
        /// <summary>
        /// Used as a stack: entries are inserted and removed at index 0, so the most recently
        /// deferred opcode is resumed first.
        /// </summary>
        internal List<IObjectBase> iObjectOpcodesPostProcess = new List<IObjectBase>();
        /// <summary>
        /// Opcodes that a direct step may not enter. The same entries also go onto the post-process
        /// list, so they are reached only when the walk resumes from it.
        /// </summary>
        internal List<IObjectBase> iObjectOpcodesBreakpoints = new List<IObjectBase>();
        #endregion

        public OpcodeInterator(Container Handle, IObjectBase iObjectOpcodeFirst, OpcodeWalkerFlags WalkerFlags, Container Flags)
        {
            this.iObjectOpcodeFirst = iObjectOpcodeFirst;
            this.iObjectOpcodeCurrent = iObjectOpcodeFirst;
            this.WalkerFlags = WalkerFlags;
            this.Initialize(Handle, Flags);
        }
        public void Initialize(Container Handle, Container Flags)
        {
            // The handle and flags are cloned so the walker and its Tool keep their own copies.
            // Each accessor comes from a named entry in the handle if one is present, and
            // otherwise from the data aspect.
            this.Handle = Handle.Clone();
            this.Flags = Flags.Clone();
            Access = Handle.Get<Access>();
            iRelOpcode2Opcode = Handle.Get<IRelationAccessor>("torneTec_EIF_Opcode") ?? Access.DataAspect.GetRelationAccessor("torneTec_EIF_Datahandler_Opcode", Handle);
            iRelOpcode2OpcodeInverse = Handle.Get<IRelationAccessor>("torneTec_EIF_OpcodeInverse") ?? Access.DataAspect.GetRelationAccessor("torneTec_EIF_Datahandler_OpcodeInverse", Handle);
            iDatAddress = Handle.Get<IDataAccessor<ulong>>("Address") ?? Access.DataAspect.GetDataAccessor<ulong>("Address");
            iDatFlags = Handle.Get<IDataAccessor<uint>>("Flags") ?? Access.DataAspect.GetDataAccessor<uint>("Flags");
            OpcodeTool = new Tool(this.Handle, this.Flags);
        }
        IObjectBase IEnumerator<IObjectBase>.Current
        {
            get { return iObjectOpcodeCurrent; }
        }

        /// <summary>
        /// Passing null, or a visited or breakpoint opcode, makes this fall back to the
        /// post-process list instead of stepping directly.
        /// </summary>
        private bool SetNextInstruction(IObjectBase nextInstruction)
        {
            if (nextInstruction != null && !iObjectOpcodesProcessed.Contains(nextInstruction) && !iObjectOpcodesBreakpoints.Contains(nextInstruction))
            {
                iObjectOpcodesProcessed.Add(nextInstruction);
                iObjectOpcodeCurrent = nextInstruction;
                return true;
            }
            else
            {
                // Pops from the front until it finds an unvisited opcode. Returns false, which
                // ends the walk, once the list runs out.
                do
                {
                    if (iObjectOpcodesPostProcess.Count == 0)
                        return false;
                    iObjectOpcodeCurrent = iObjectOpcodesPostProcess[0];
                    iObjectOpcodesPostProcess.RemoveAt(0);

                } while (iObjectOpcodesProcessed.Contains(iObjectOpcodeCurrent));

                iObjectOpcodesProcessed.Add(iObjectOpcodeCurrent);
                return true;
            }
        }
        bool IEnumerator.MoveNext()
        {
            // Reset only sets the flag, so the lists are actually cleared here on the next step.
            if (ResetFlag)
            {
                ResetPerform();
                ResetFlag = false;
            }

            // The first child is treated as the fall-through successor and the second as the call
            // or branch target. Any further children are ignored.
            var iObjectEnumerator = iRelOpcode2Opcode.Children(iObjectOpcodeCurrent).GetEnumerator();
            if (!iObjectEnumerator.MoveNext())
                return SetNextInstruction(null);
            IObjectBase iObjectNext = iObjectEnumerator.Current;

            if (!iObjectEnumerator.MoveNext())
                return SetNextInstruction(iObjectNext);
            IObjectBase iObjectConditional = iObjectEnumerator.Current;

            Flags Flags = (Flags)iDatFlags.GetValue(iObjectOpcodeCurrent);
            if ((Flags & Flags.SubCall) != 0)
            {
                // With ProcessFunctions set, the target is deferred and the fall-through is
                // followed now. Without it, the target is entered directly and the fall-through is
                // dropped.
                if ((WalkerFlags & OpcodeWalkerFlags.ProcessFunctions) != 0)
                {
                    iObjectOpcodesPostProcess.Insert(0, iObjectConditional);
                    return SetNextInstruction(iObjectNext);
                }
                else
                {
                    return SetNextInstruction(iObjectConditional);
                }
            }
            else if ((Flags & Flags.Conditional) != 0)
            {
                List<IObjectBase> OpcodesPostProcess = new List<IObjectBase>();
                List<IObjectBase> OpcodesBreakpoints = new List<IObjectBase>();
                Tool.ConditionalFlags resultFlags;
                var Breakpoints = OpcodeTool.GetNextOpcodeConditional
                    ( iObjectOpcodeCurrent
                    , iObjectConditional
                    , iObjectNext
                    , new List<IObjectBase>(), OpcodesPostProcess, OpcodesBreakpoints
                    , out resultFlags );

                // The breakpoints returned by the tool are both blocked for direct steps and
                // queued, so the walk can still visit them later from the list.
                iObjectOpcodesBreakpoints.InsertRange(0, Breakpoints);
                iObjectOpcodesPostProcess.InsertRange(0, Breakpoints);

                if ((WalkerFlags & OpcodeWalkerFlags.ProcessTrueCondition) != 0)
                    iObjectOpcodesPostProcess.Insert(0, iObjectConditional);
                // The fall-through is inserted last, so it ends up in front. With both bits set,
                // the list reads next, conditional, breakpoints, and so the fall-through is taken
                // first.
                if ((WalkerFlags & OpcodeWalkerFlags.ProcessFalseCondition) != 0)
                    iObjectOpcodesPostProcess.Insert(0, iObjectNext);
                // Null forces the step to come from the list that was just filled.
                return SetNextInstruction(null);
            }
            else
                return false;
        }

        void IEnumerator.Reset()
        { ResetFlag = true; }

        /// <summary>
        /// The first opcode is not added to the processed list, so a later step may enter it again.
        /// </summary>
        public void ResetPerform()
        {
            this.iObjectOpcodeCurrent = this.iObjectOpcodeFirst;
            this.iObjectOpcodesPreprocess = new List<IObjectBase>();
            this.iObjectOpcodesProcessed = new List<IObjectBase>();
            this.iObjectOpcodesPostProcess = new List<IObjectBase>();
            this.iObjectOpcodesBreakpoints = new List<IObjectBase>();
        }

        /// <summary>
        /// Before any MoveNext this returns the first opcode, and each MoveNext advances from
        /// whatever is current.
        /// </summary>
        object System.Collections.IEnumerator.Current
        {
            get { return iObjectOpcodeCurrent; }
        }

        void IDisposable.Dispose()
        { }
    }
}
