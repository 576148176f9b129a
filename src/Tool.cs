/*
 * Provides walks over an opcode graph using accessors the constructor resolves once. Each accessor
 * is looked up first in the Handle container by key, and most fall back to the data aspect of the
 * Access found there. The walks share the same accessors: iRelOpcode2Opcode gives an opcode's
 * successors, its inverse gives the opcodes linked to it, iDatAddress keys the visited sets, and
 * iDatFlags decides which branch to follow. GetNextOpcodeConditional traces both branches of a
 * conditional in lockstep to find where they rejoin. GetRelatedOpcodes collects everything
 * reachable from an opcode, GetMoveableOpcodes gathers a flagged run through an iterator, and
 * GetOutsiderOpcodes finds opcodes linked to a set from outside it.
 */
namespace torneTec.EIF.Tools.Opcode
{
    using System;
    using System.Collections.Generic;
    using torneTec.EIF.Dataobject.Definitions.Opcode;
    using TorneTec.Hbc.Data;

    /// <summary>
    /// Construction does all lookups, so every walk method depends only on the readonly fields set
    /// here and keeps no state between calls.
    /// </summary>
    public class Tool
    {
        /// <summary>
        /// Holds the value returned by Handle.Clone(); the private GetMoveableOpcodes passes it and
        /// the Flags clone to the opcode iterator.
        /// </summary>
        public readonly Container Handle;
        public readonly Container Flags;
        public readonly Access Access;
        public readonly Access AccessBase;
        /// <summary>
        /// Gives an opcode's successor opcodes. GetNextOpcode reads only its first two children,
        /// while GetRelatedOpcodes reads all of them.
        /// </summary>
        public readonly IRelationAccessor iRelOpcode2Opcode;
        /// <summary>
        /// Read by GetOutsiderOpcodes as the reverse link from an opcode back to the opcodes
        /// connected to it.
        /// </summary>
        public readonly IRelationAccessor iRelOpcode2OpcodeInverse;
        public readonly IRelationAccessor iRelSegmentCodeFree;
        public readonly IRelationAccessor iRelOpcodeReplacing;
        public readonly IRelationAccessor iRelOpcodeSequenceHookPre;
        public readonly IRelationAccessor iRelOpcodeSequenceHookPost;
        public readonly IRelationAccessor iRelOpcodeSequenceExecute;
        public readonly IRelationAccessor iRelOpcodeSequenceEntry;
        public readonly IRelationAccessor iRelOpcodeModificationPre;
        public readonly IRelationAccessor iRelOpcodeModificationPost;
        public readonly IRelationAccessor iRelBaseOpcodeModificationPre;
        public readonly IRelationAccessor iRelBaseOpcodeModificationPost;
        /// <summary>
        /// Per-opcode flag word. The walks test SubCall here, and also the raw bits 0x1000 and
        /// 0x1000000.
        /// </summary>
        public readonly IDataAccessor<uint> iDatFlags;
        /// <summary>
        /// Per-opcode address. The conditional walk uses it as the key of its visited dictionaries,
        /// and GetRelatedOpcodes sorts by the comparer from BaseTool.
        /// </summary>
        public readonly IDataAccessor<ulong> iDatAddress;
        public readonly IDataAccessor<ulong> iDatAddressEnd;
        public readonly IDataAccessor<ulong> iDatLength;
        public readonly IDataAccessor<IObjectBase> iDatOpcodeNext;
        public readonly IDataAccessor<IObjectBase> iDatOpcodeNextExecution;
        public readonly IDataAccessor<IObjectBase> iDatOpcodeNextPositive;
        public readonly IDataAccessor<IObjectBase> iDatOpcodeNextNegative;
        public readonly IDataAccessor<IObjectBase> iDatOpcodeNextCall;
        public readonly IDataAccessor<IObjectBase> iDatOpcodeNextContinuous;
        public readonly IGenerator<IObjectBase> iGenOpcode;
        public readonly IGenerator<IObjectBase> iGenOpcodeModifcation;
        public readonly IGenerator<IObjectBase> iGenSegment;
        public readonly IGenerator<IObjectBase> iGenMemory;
        public readonly torneTec.EIF.Tools.Base.Tool BaseTool;
        /// <summary>
        /// Taken from Handle only, with no fallback, so this and FreeDataAreasFunctor are null when
        /// the key is absent.
        /// </summary>
        public readonly Func<Dictionary<ulong, ulong>> FreeCodeAreasFunctor;
        public readonly Func<Dictionary<ulong, ulong>> FreeDataAreasFunctor;

        /// <summary>
        /// Result bits of GetNextOpcodeConditional, combined with OR across the reruns of that
        /// method.
        /// </summary>
        [System.Flags]
        public enum ConditionalFlags
        {
            /// <summary>
            /// Set when a branch leads back to the conditional opcode itself, one bit for each
            /// branch.
            /// </summary>
            ConditionLoopTrue = 0x01,
            ConditionLoopFalse = 0x02,
            /// <summary>
            /// Set when a branch reaches the other branch's start opcode; both bits are set
            /// together when the two paths meet at a shared address.
            /// </summary>
            OpcodeAvailTrue = 0x04,
            OpcodeAvailFalse = 0x08,
            ReturnTrue = 0x10,
            ReturnFalse = 0x20
        }

        /// <summary>
        /// All lookups below read the Handle and Flags arguments as passed in, while the fields
        /// keep the cloned containers.
        /// </summary>
        public Tool(Container Handle, Container Flags)
        {
            this.Handle = Handle.Clone();
            this.Flags = Flags.Clone();

            this.BaseTool = new torneTec.EIF.Tools.Base.Tool(Handle, Flags);

            this.Access = Handle.Get<Access>();
            // Handle must hold an Access under AccessBase or DataKernel, because both base
            // modification accessors at the end of the constructor call through this field.
            this.AccessBase = Handle.Get<Access>("AccessBase") ?? Handle.Get<Access>("DataKernel");

            // Shows the pattern used by most fields: a Handle entry under the short key wins;
            // otherwise the data aspect is asked for the longer name that includes Datahandler.
            this.iRelOpcode2Opcode = Handle.Get<IRelationAccessor>("torneTec_EIF_Opcode") ??
                this.Access.DataAspect.GetRelationAccessor("torneTec_EIF_Datahandler_Opcode", Handle);

            this.iRelOpcode2OpcodeInverse = Handle.Get<IRelationAccessor>("torneTec_EIF_OpcodeInverse") ??
                this.Access.DataAspect.GetRelationAccessor("torneTec_EIF_Datahandler_OpcodeInverse", Handle);

            this.iDatAddress = Handle.Get<IDataAccessor<ulong>>("Address") ?? this.Access.DataAspect.GetDataAccessor<ulong>("Address");
            this.iDatAddressEnd = Handle.Get<IDataAccessor<ulong>>("AddressEnd") ?? this.Access.DataAspect.GetDataAccessor<ulong>("AddressEnd");
            this.iDatLength = Handle.Get<IDataAccessor<ulong>>("Length") ?? this.Access.DataAspect.GetDataAccessor<ulong>("Length");
            this.iDatFlags = Handle.Get<IDataAccessor<uint>>("Flags") ?? this.Access.DataAspect.GetDataAccessor<uint>("Flags");

            this.iDatOpcodeNext = Handle.Get<IDataAccessor<IObjectBase>>("OpcodeNext") ??
                this.Access.DataAspect.GetDataAccessor<IObjectBase>("OpcodeNext");

            this.iDatOpcodeNextExecution = Handle.Get<IDataAccessor<IObjectBase>>("OpcodeNextExecution") ??
                this.Access.DataAspect.GetDataAccessor<IObjectBase>("OpcodeNextExecution");

            this.iDatOpcodeNextPositive = Handle.Get<IDataAccessor<IObjectBase>>("OpcodeNextPositive") ??
                this.Access.DataAspect.GetDataAccessor<IObjectBase>("OpcodeNextPositive");

            this.iDatOpcodeNextNegative = Handle.Get<IDataAccessor<IObjectBase>>("OpcodeNextNegative") ??
                this.Access.DataAspect.GetDataAccessor<IObjectBase>("OpcodeNextNegative");

            this.iDatOpcodeNextCall = Handle.Get<IDataAccessor<IObjectBase>>("OpcodeNextCall") ??
                this.Access.DataAspect.GetDataAccessor<IObjectBase>("OpcodeNextCall");

            this.iDatOpcodeNextContinuous = Handle.Get<IDataAccessor<IObjectBase>>("OpcodeNextContinuous") ??
                this.Access.DataAspect.GetDataAccessor<IObjectBase>("OpcodeNextContinuous");

            this.iGenOpcode = Handle.Get<IGenerator<IObjectBase>>("torneTec_EIF_Opcode") ?? this.Access.DataAspect.GetGenerator<IObjectBase>("torneTec_EIF_Datahandler_Opcode", Handle, Flags);

            this.iGenOpcodeModifcation = Handle.Get<IGenerator<IObjectBase>>("torneTec_EIF_Opcode_Modification") ??
                this.Access.DataAspect.GetGenerator<IObjectBase>("torneTec_EIF_Datahandler_Opcode_Modification", Handle, Flags);

            // Looked up in Handle only, with no data-aspect fallback, so this generator,
            // iGenMemory and iRelSegmentCodeFree may be null.
            this.iGenSegment = Handle.Get<IGenerator<IObjectBase>>("torneTec_EIF_Segment");
            this.iGenMemory = Handle.Get<IGenerator<IObjectBase>>("torneTec_EIF_Memory");

            this.iRelSegmentCodeFree = Handle.Get<IRelationAccessor>("torneTec_EIF_Segment_Code_Free");

            this.iRelOpcodeReplacing = Handle.Get<IRelationAccessor>("torneTec_EIF_Opcode_Replacing") ??
                this.Access.DataAspect.GetRelationAccessor("torneTec_EIF_Datahandler_Opcode_Replacing", Handle);

            this.iRelOpcodeSequenceHookPre = Handle.Get<IRelationAccessor>("torneTec_EIF_Opcode_Sequence_Hook_Pre") ??
                this.Access.DataAspect.GetRelationAccessor("torneTec_EIF_Datahandler_Opcode_Sequence_Hook_Pre", Handle);

            this.iRelOpcodeSequenceHookPost = Handle.Get<IRelationAccessor>("torneTec_EIF_Opcode_Sequence_Hook_Post") ??
                this.Access.DataAspect.GetRelationAccessor("torneTec_EIF_Datahandler_Opcode_Sequence_Hook_Post", Handle);

            this.iRelOpcodeSequenceExecute = Handle.Get<IRelationAccessor>("torneTec_EIF_Opcode_Sequence_Execute") ??
                this.Access.DataAspect.GetRelationAccessor("torneTec_EIF_Datahandler_Opcode_Sequence_Execute", Handle);

            this.iRelOpcodeSequenceEntry = Handle.Get<IRelationAccessor>("torneTec_EIF_Opcode_Sequence_Entry") ??
                this.Access.DataAspect.GetRelationAccessor("torneTec_EIF_Datahandler_Opcode_Sequence_Entry", Handle);

            this.iRelOpcodeModificationPre = Handle.Get<IRelationAccessor>("torneTec_EIF_Opcode_Modification_Pre") ??
                this.Access.DataAspect.GetRelationAccessor("torneTec_EIF_Datahandler_Opcode_Modification_Pre", Handle);

            this.iRelOpcodeModificationPost = Handle.Get<IRelationAccessor>("torneTec_EIF_Opcode_Modification_Post") ??
                this.Access.DataAspect.GetRelationAccessor("torneTec_EIF_Datahandler_Opcode_Modification_Post", Handle);

            // Resolved through the base Access rather than Handle, using the key without the
            // Datahandler part.
            this.iRelBaseOpcodeModificationPre = this.AccessBase.DataAspect.GetRelationAccessor("torneTec_EIF_Opcode_Modification_Pre", Handle);
            this.iRelBaseOpcodeModificationPost = this.AccessBase.DataAspect.GetRelationAccessor("torneTec_EIF_Opcode_Modification_Post", Handle);

            FreeCodeAreasFunctor = Handle.Get<Func<Dictionary<ulong, ulong>>>("FreeCodeAreasFunctor");
            FreeDataAreasFunctor = Handle.Get<Func<Dictionary<ulong, ulong>>>("FreeDataAreasFunctor");
        }

        /// <summary>
        /// Starts at the given opcode with no end opcode. It returns only the collected list and
        /// discards the opcode at which the private walk stopped.
        /// </summary>
        public List<IObjectBase> GetMoveableOpcodes(IObjectBase iObjectOpcode)
        {
            List<IObjectBase> RetValue = new List<IObjectBase>();
            GetMoveableOpcodes(iObjectOpcode, null, RetValue);
            return RetValue;
        }

        /// <summary>
        /// For each opcode in the list, adds every inverse-related opcode that is not itself in the
        /// list. An outsider linked to two members is added twice, and an empty input gives an
        /// empty result.
        /// </summary>
        public List<IObjectBase> GetOutsiderOpcodes(List<IObjectBase> Opcodes)
        {
            List<IObjectBase> RetValue = new List<IObjectBase>();

            foreach (IObjectBase iParent in Opcodes)
            {
                foreach (IObjectBase iOutsider in this.iRelOpcode2OpcodeInverse.Children(iParent))
                {
                    if (!Opcodes.Contains(iOutsider))
                    {
                        RetValue.Add(iOutsider);
                    }
                }
            }

            return RetValue;
        }

        /// <summary>
        /// Walks the true and false branches of iObjectOpcode one step each per iteration. It fills
        /// iObjectOpcodesTrue and iObjectOpcodesFalse until the branches meet, loop back, or end.
        /// Every meeting point it finds is appended to ContinuePoints, and the walk then restarts
        /// so both lists end at that point. The caller's ContinuePoints list is modified and
        /// returned. Entries already in it stop either path.
        /// </summary>
        public List<IObjectBase> GetNextOpcodeConditional(IObjectBase iObjectOpcode, IObjectBase iObjectOpcodeTrue, IObjectBase iObjectOpcodeFalse, List<IObjectBase> ContinuePoints, List<IObjectBase> iObjectOpcodesTrue, List<IObjectBase> iObjectOpcodesFalse, out ConditionalFlags flags)
        {
            // Second successors set aside at SubCall opcodes, kept separately for each path and
            // resumed when that path runs out.
            List<IObjectBase> listParkedTrue = new List<IObjectBase>();
            List<IObjectBase> listParkedFalse = new List<IObjectBase>();
            IObjectBase iOpcodeT, iOpcodeF, iOpcodeTT;
            IObjectBase iFalse = iObjectOpcodeFalse;
            IObjectBase iTrue = iObjectOpcodeTrue;
            IObjectBase iOpcodeFF;
            bool bRecursive = false;
            // Address to opcode for every opcode each path has recorded. They detect both a path
            // revisiting itself and one path reaching an address the other has already recorded.
            Dictionary<ulong, IObjectBase> dictTrue = new Dictionary<ulong, IObjectBase>();
            Dictionary<ulong, IObjectBase> dictFalse = new Dictionary<ulong, IObjectBase>();

            flags = 0;

            // Both branches start at the same opcode, so there is nothing to split. Flags stay 0
            // and ContinuePoints comes back unchanged.
            if (iObjectOpcodeTrue == iObjectOpcodeFalse)
            {
                return ContinuePoints;
            }

            while (iTrue != null || iFalse != null)
            {
                ulong uAddress;

                if (iTrue != null)
                {
                    // A known continue point ends this path without being recorded, which is how a
                    // rerun stops just before the join found earlier.
                    if (ContinuePoints.Contains(iTrue))
                    {
                        iTrue = null;
                    }
                    else if (iObjectOpcode == iTrue)
                    {
                        // The true branch returned to the conditional opcode. It becomes a
                        // continue point and the walk breaks to rerun.
                        flags |= ConditionalFlags.ConditionLoopTrue;
                        ContinuePoints.Add(iTrue);
                        bRecursive = true;
                        break;
                    }
                    else if (iObjectOpcodeFalse == iTrue)
                    {
                        // The true path ran into the false branch's start, so that start is the
                        // join. The false side below mirrors this case.
                        flags |= ConditionalFlags.OpcodeAvailTrue;
                        ContinuePoints.Add(iTrue);
                        iTrue = null;
                        bRecursive = true;
                        break;
                    }
                    else
                    {
                        uAddress = this.iDatAddress.GetValue(iTrue);

                        // The true path reached an address already on the false path, so that
                        // opcode is where the paths join. Like the false-side case, this records
                        // the join and restarts the walk so both lists are rebuilt up to it.
                        if (dictFalse.ContainsKey(uAddress))
                        {
                            flags = flags | ConditionalFlags.OpcodeAvailTrue | ConditionalFlags.OpcodeAvailFalse;
                            ContinuePoints.Add(iTrue);
                            iTrue = null;
                            bRecursive = true;
                            break;
                        }
                        else
                        {
                            // Dictionary.Add throws on a repeated key. The address checks after
                            // each advance, and on parked resumption, end a path before it returns
                            // to an address it already holds.
                            dictTrue.Add(uAddress, iTrue);
                            iObjectOpcodesTrue.Add(iTrue);
                        }
                    }
                }

                if (iFalse != null)
                {
                    if (ContinuePoints.Contains(iFalse))
                    {
                        iFalse = null;
                    }
                    else if (iObjectOpcode == iFalse)
                    {
                        flags |= ConditionalFlags.ConditionLoopFalse;
                        ContinuePoints.Add(iFalse);
                        bRecursive = true;
                        break;
                    }
                    else if (iObjectOpcodeTrue == iFalse)
                    {
                        flags |= ConditionalFlags.OpcodeAvailFalse;
                        ContinuePoints.Add(iFalse);
                        iFalse = null;
                        bRecursive = true;
                        break;
                    }
                    else
                    {
                        uAddress = this.iDatAddress.GetValue(iFalse);

                        // Mirror of the true-side join: the false path reached an address the true
                        // path already recorded.
                        if (dictTrue.ContainsKey(uAddress))
                        {
                            flags = flags | ConditionalFlags.OpcodeAvailTrue | ConditionalFlags.OpcodeAvailFalse;
                            ContinuePoints.Add(iFalse);
                            iFalse = null;
                            bRecursive = true;
                            break;
                        }
                        else
                        {
                            dictFalse.Add(uAddress, iFalse);
                            iObjectOpcodesFalse.Add(iFalse);
                        }
                    }
                }

                // Gets up to two successors for each path; iOpcodeT and iOpcodeF receive the
                // second successor, or null when there is only one.
                iOpcodeTT = GetNextOpcode(iTrue, out iOpcodeT);
                iOpcodeFF = GetNextOpcode(iFalse, out iOpcodeF);

                // No second successor, so the path takes the only one, or becomes null at an
                // opcode with no successors.
                if (iOpcodeT == null)
                {
                    iTrue = iOpcodeTT;
                }
                else
                {
                    torneTec.EIF.Dataobject.Definitions.Opcode.Flags flagsT = (torneTec.EIF.Dataobject.Definitions.Opcode.Flags)this.iDatFlags.GetValue(iTrue);

                    // When the SubCall flag is set on the current opcode, the second child is put
                    // aside in listParkedTrue and the path follows the first child. A parked opcode is
                    // resumed only once this path runs dry. Opcodes already visited on this path,
                    // or already parked, are not parked again.
                    if ((flagsT & torneTec.EIF.Dataobject.Definitions.Opcode.Flags.SubCall) != 0)
                    {
                        if (!dictTrue.ContainsKey(this.iDatAddress.GetValue(iOpcodeT)) && !listParkedTrue.Contains(iOpcodeT))
                        {
                            listParkedTrue.Add(iOpcodeT);
                        }

                        iTrue = iOpcodeTT;
                    }
                    else
                    {
                        // Two successors without SubCall: only the second one is followed, and the
                        // first is not parked.
                        iTrue = iOpcodeT;
                    }
                }

                if (iOpcodeF == null)
                {
                    iFalse = iOpcodeFF;
                }
                else
                {
                    torneTec.EIF.Dataobject.Definitions.Opcode.Flags flagsF = (torneTec.EIF.Dataobject.Definitions.Opcode.Flags)this.iDatFlags.GetValue(iFalse);

                    if ((flagsF & torneTec.EIF.Dataobject.Definitions.Opcode.Flags.SubCall) != 0)
                    {
                        if (!dictFalse.ContainsKey(this.iDatAddress.GetValue(iOpcodeF)) && !listParkedFalse.Contains(iOpcodeF))
                        {
                            listParkedFalse.Add(iOpcodeF);
                        }

                        iFalse = iOpcodeFF;
                    }
                    else
                    {
                        iFalse = iOpcodeF;
                    }
                }

                // The next opcode is already on this path's own record, so the path ends here
                // instead of looping.
                if (iTrue != null && dictTrue.ContainsKey(this.iDatAddress.GetValue(iTrue)))
                {
                    iTrue = null;
                }

                if (iFalse != null && dictFalse.ContainsKey(this.iDatAddress.GetValue(iFalse)))
                {
                    iFalse = null;
                }

                // Resumes the true path from its parked opcodes. Ones this path has since recorded
                // are discarded. The first one that the false path has not recorded either is
                // taken and removed from the list.
                if (iTrue == null)
                {
                    IObjectBase retFirst = null;
                    iTrue = null;

                    // The loop runs over a copy because it removes entries from listParkedTrue.
                    foreach (IObjectBase iOpcodeTmp in new List<IObjectBase>(listParkedTrue))
                    {
                        if (dictTrue.ContainsKey(this.iDatAddress.GetValue(iOpcodeTmp)))
                        {
                            listParkedTrue.Remove(iOpcodeTmp);
                            continue;
                        }

                        if (!dictFalse.ContainsKey(this.iDatAddress.GetValue(iOpcodeTmp)))
                        {
                            listParkedTrue.Remove(iOpcodeTmp);
                            iTrue = iOpcodeTmp;
                            break;
                        }

                        if (retFirst == null)
                        {
                            retFirst = iOpcodeTmp;
                        }
                    }

                    // Every remaining parked opcode is on the false path. The first of them is
                    // resumed and left in the list, so the next iteration sees its address in
                    // dictFalse and records a join.
                    if (iTrue == null)
                    {
                        iTrue = retFirst;
                    }
                }

                // Same resumption for the false path, with the roles of the two dictionaries
                // swapped.
                if (iFalse == null)
                {
                    IObjectBase retFirst = null;
                    iFalse = null;

                    foreach (IObjectBase iOpcodeTmp in new List<IObjectBase>(listParkedFalse))
                    {
                        if (dictFalse.ContainsKey(this.iDatAddress.GetValue(iOpcodeTmp)))
                        {
                            listParkedFalse.Remove(iOpcodeTmp);
                            continue;
                        }

                        if (!dictTrue.ContainsKey(this.iDatAddress.GetValue(iOpcodeTmp)))
                        {
                            listParkedFalse.Remove(iOpcodeTmp);
                            iFalse = iOpcodeTmp;
                            break;
                        }

                        if (retFirst == null)
                        {
                            retFirst = iOpcodeTmp;
                        }
                    }

                    if (iFalse == null)
                    {
                        iFalse = retFirst;
                    }
                }
            }

            // A join or loop was found, so the lists are cleared, because they may hold opcodes
            // past the join, and the walk reruns with the enlarged ContinuePoints. Example: true
            // starts at 0x20 and false at 0x28, both leading to 0x30. The first run records 0x20
            // and 0x28. True then records 0x30, and false finds 0x30 in dictTrue, adds it as a
            // continue point, and breaks. The rerun stops both paths at 0x30, giving lists [0x20]
            // and [0x28].
            if (true == bRecursive)
            {
                ConditionalFlags ReturnFlags = 0;

                iObjectOpcodesTrue.Clear();
                iObjectOpcodesFalse.Clear();

                List<IObjectBase> ret = GetNextOpcodeConditional(iObjectOpcode, iObjectOpcodeTrue, iObjectOpcodeFalse, ContinuePoints, iObjectOpcodesTrue, iObjectOpcodesFalse, out ReturnFlags);

                flags |= ReturnFlags;

                return ret;
            }

            // Returns the same list object that was passed in, now possibly holding new continue
            // points.
            return ContinuePoints;
        }

        /// <summary>
        /// Collects every opcode reachable under the overload's branch rules, then orders the
        /// result with the comparer taken from BaseTool.
        /// </summary>
        public List<IObjectBase> GetRelatedOpcodes(IObjectBase iObejctOpcode)
        {
            var listObjectsDone = new List<IObjectBase>();

            GetRelatedOpcodes(iObejctOpcode, listObjectsDone);

            listObjectsDone.Sort(this.BaseTool.iComparerAddressable);

            return listObjectsDone;
        }

        /// <summary>
        /// Follows single-successor chains in a loop and recurses only where it fans out to all
        /// children. RetValue serves both as the result and as the visited set shared across the
        /// recursion.
        /// </summary>
        public void GetRelatedOpcodes(IObjectBase iObejctOpcode, List<IObjectBase> RetValue)
        {
            while (iObejctOpcode != null)
            {
                List<IObjectBase> listChildren;

                // An opcode that was already collected ends this chain, which stops cycles and
                // keeps shared tails from being collected twice.
                if (RetValue.Contains(iObejctOpcode))
                {
                    return;
                }

                RetValue.Add(iObejctOpcode);

                listChildren = new List<IObjectBase>(iRelOpcode2Opcode.Children(iObejctOpcode));

                if (listChildren.Count == 0)
                {
                    return;
                }
                else if (1 == listChildren.Count)
                {
                    iObejctOpcode = listChildren[0];
                }
                else if (0x1000 == (this.iDatFlags.GetValue(iObejctOpcode) & 0x1000))
                {
                    iObejctOpcode = listChildren[1];
                }
                else
                {
                    // Each child is walked into the same RetValue, so later children stop at
                    // opcodes that earlier ones already collected.
                    foreach (IObjectBase iObjectOpcodeChild in listChildren)
                    {
                        GetRelatedOpcodes(iObjectOpcodeChild, RetValue);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Walks an OpcodeInterator with ProcessConditions from the given opcode. It adds each
        /// opcode that has bit 0x1000000 set and returns the first opcode without that bit, which
        /// is not added. It returns null when an opcode repeats or the iterator ends.
        /// </summary>
        private IObjectBase GetMoveableOpcodes(IObjectBase iObjectOpcode, IObjectBase IObjectOpcodeEnd, List<IObjectBase> OpcodeList)
        {
            IEnumerator<IObjectBase> objects = new OpcodeInterator(Handle, iObjectOpcode, OpcodeInterator.OpcodeWalkerFlags.ProcessConditions, Flags);

            objects.Reset();

            while (objects.MoveNext())
            {
                iObjectOpcode = objects.Current;

                // The end opcode is returned before its flags are checked, so it is never added to
                // the list.
                if (iObjectOpcode == IObjectOpcodeEnd)
                {
                    return iObjectOpcode;
                }

                if (0 == (this.iDatFlags.GetValue(iObjectOpcode) & 0x1000000))
                {
                    return iObjectOpcode;
                }
                else if (OpcodeList.Contains(iObjectOpcode))
                {
                    return null;
                }

                OpcodeList.Add(iObjectOpcode);
            }

            return null;
        }

        /// <summary>
        /// Returns the first successor and puts the second one in the out parameter. Any successors
        /// after the second are ignored, and with no successors both results are null.
        /// </summary>
        private IObjectBase GetNextOpcode(IObjectBase iObjectOpcode, out IObjectBase iObjectOpcodeSecond)
        {
            var children = this.iRelOpcode2Opcode.Children(iObjectOpcode).GetEnumerator();

            if (!children.MoveNext())
            {
                iObjectOpcodeSecond = null;
                return null;
            }

            IObjectBase first = children.Current;
            if (!children.MoveNext())
            {
                iObjectOpcodeSecond = null;
                return first;
            }

            iObjectOpcodeSecond = children.Current;
            return first;
        }

        /// <summary>
        /// A fixed name string, the same for every instance.
        /// </summary>
        public override string ToString()
        {
            return "torneTec_EIF_Datahandler_OpcodeTools";
        }
    }
}
