// Stand-in for the TorneTec.Hbc.Data framework, the data store that the opcode tools work on.
// It keeps everything in memory and holds only the members that the tools and their callers use.
namespace TorneTec.Hbc.Data
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>A data object of the store.</summary>
    public interface IObjectBase
    {
    }

    public interface IRelationAccessor
    {
        /// <summary>The children of parent in the order they were added; none for null.</summary>
        IEnumerable<IObjectBase> Children(IObjectBase parent);

        void Add(IObjectBase parent, IObjectBase child);
    }

    public interface IDataAccessor<T>
    {
        T GetValue(IObjectBase iObject);

        void SetValue(IObjectBase iObject, T value);
    }

    public interface IGenerator<T>
    {
        T Create();
    }

    /// <summary>
    /// Entries by type or by key. A keyed entry that does not hold a T reads as absent.
    /// </summary>
    public class Container
    {
        private readonly Dictionary<string, object> Entries;

        public Container()
        {
            this.Entries = new Dictionary<string, object>();
        }

        private Container(Dictionary<string, object> Entries)
        {
            this.Entries = new Dictionary<string, object>(Entries);
        }

        public T Get<T>()
        {
            return Get<T>(typeof(T).FullName);
        }

        public T Get<T>(string key)
        {
            return Entries.TryGetValue(key, out object value) && value is T result ? result : default(T);
        }

        public void Set<T>(T value)
        {
            Set(typeof(T).FullName, value);
        }

        public void Set<T>(string key, T value)
        {
            Entries[key] = value;
        }

        public Container Clone()
        {
            return new Container(Entries);
        }
    }

    public class Access
    {
        public readonly DataAspect DataAspect = new DataAspect();
    }

    /// <summary>
    /// Hands out the store's relations, data and generators by name; the same name always
    /// answers the same data. A relation named with the suffix "Inverse" is the reverse of the
    /// relation named without it.
    /// </summary>
    public class DataAspect
    {
        private const string InverseSuffix = "Inverse";

        private readonly Dictionary<string, Relation> Relations = new Dictionary<string, Relation>();
        private readonly Dictionary<string, object> DataAccessors = new Dictionary<string, object>();

        public IRelationAccessor GetRelationAccessor(string name, Container handle)
        {
            if (name.EndsWith(InverseSuffix))
            {
                return GetRelation(name.Substring(0, name.Length - InverseSuffix.Length)).Inverse();
            }

            return GetRelation(name);
        }

        public IDataAccessor<T> GetDataAccessor<T>(string name)
        {
            if (!DataAccessors.TryGetValue(name, out object accessor))
            {
                accessor = new DataAccessor<T>();
                DataAccessors.Add(name, accessor);
            }

            return (IDataAccessor<T>)accessor;
        }

        public IGenerator<T> GetGenerator<T>(string name, Container handle, Container flags) where T : IObjectBase
        {
            return new Generator<T>();
        }

        private Relation GetRelation(string name)
        {
            if (!Relations.TryGetValue(name, out Relation relation))
            {
                relation = new Relation(new Dictionary<IObjectBase, List<IObjectBase>>(), new Dictionary<IObjectBase, List<IObjectBase>>());
                Relations.Add(name, relation);
            }

            return relation;
        }

        private class DataObject : IObjectBase
        {
        }

        private class Generator<T> : IGenerator<T> where T : IObjectBase
        {
            public T Create()
            {
                return (T)(IObjectBase)new DataObject();
            }
        }

        private class DataAccessor<T> : IDataAccessor<T>
        {
            private readonly Dictionary<IObjectBase, T> Values = new Dictionary<IObjectBase, T>();

            public T GetValue(IObjectBase iObject)
            {
                return Values.TryGetValue(iObject, out T value) ? value : default(T);
            }

            public void SetValue(IObjectBase iObject, T value)
            {
                Values[iObject] = value;
            }
        }

        private class Relation : IRelationAccessor
        {
            private readonly Dictionary<IObjectBase, List<IObjectBase>> ChildrenOf;
            private readonly Dictionary<IObjectBase, List<IObjectBase>> ParentsOf;

            public Relation(Dictionary<IObjectBase, List<IObjectBase>> ChildrenOf, Dictionary<IObjectBase, List<IObjectBase>> ParentsOf)
            {
                this.ChildrenOf = ChildrenOf;
                this.ParentsOf = ParentsOf;
            }

            public Relation Inverse()
            {
                return new Relation(ParentsOf, ChildrenOf);
            }

            public IEnumerable<IObjectBase> Children(IObjectBase parent)
            {
                if (parent == null || !ChildrenOf.TryGetValue(parent, out List<IObjectBase> children))
                {
                    return Enumerable.Empty<IObjectBase>();
                }

                return children.ToList();
            }

            public void Add(IObjectBase parent, IObjectBase child)
            {
                Link(ChildrenOf, parent, child);
                Link(ParentsOf, child, parent);
            }

            private static void Link(Dictionary<IObjectBase, List<IObjectBase>> links, IObjectBase from, IObjectBase to)
            {
                if (!links.TryGetValue(from, out List<IObjectBase> list))
                {
                    list = new List<IObjectBase>();
                    links.Add(from, list);
                }

                list.Add(to);
            }
        }
    }
}
