/*
 * Sets up a comparer that sorts data objects by ascending Address. It reads the Handle's own
 * Address accessor when the Handle holds one, and the store's accessor otherwise.
 */
namespace torneTec.EIF.Tools.Base
{
    using System.Collections.Generic;
    using TorneTec.Hbc.Data;

    public class Tool
    {
        /// <summary>
        /// Orders data objects by their "Address" value.
        /// </summary>
        public readonly IComparer<IObjectBase> iComparerAddressable;

        public Tool(Container Handle, Container Flags)
        {
            IDataAccessor<ulong> iDatAddress = Handle.Get<IDataAccessor<ulong>>("Address") ?? Handle.Get<Access>().DataAspect.GetDataAccessor<ulong>("Address");

            this.iComparerAddressable = Comparer<IObjectBase>.Create((x, y) => iDatAddress.GetValue(x).CompareTo(iDatAddress.GetValue(y)));
        }
    }
}
