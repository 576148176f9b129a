namespace torneTec.EIF.Tools.Base
{
    using System.Collections.Generic;
    using TorneTec.Hbc.Data;

    public class Tool
    {
        public readonly Access Access;
        public readonly IDataAccessor<ulong> iDatAddress;

        /// <summary>
        /// Orders data objects by their "Address" value.
        /// </summary>
        public readonly IComparer<IObjectBase> iComparerAddressable;

        public Tool(Container Handle, Container Flags)
        {
            this.Access = Handle.Get<Access>();

            this.iDatAddress = Handle.Get<IDataAccessor<ulong>>("Address") ?? this.Access.DataAspect.GetDataAccessor<ulong>("Address");

            this.iComparerAddressable = Comparer<IObjectBase>.Create((x, y) => this.iDatAddress.GetValue(x).CompareTo(this.iDatAddress.GetValue(y)));
        }
    }
}
