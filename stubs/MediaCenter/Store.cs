// Stand-in for the media centre's object store (Microsoft.MediaCenter.Store): an in-memory store,
// not the real database. An object joins it, and gets its Id, the first time it is added, updated,
// put in a stored collection or made a UId's Target.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.MediaCenter.Store
{
    public delegate void UpdateDelegate();

    public static class Util
    {
        private static readonly ObjectStore _default = new ObjectStore();
        public static ObjectStore DefaultObjectStore { get { return _default; } }
    }

    public class ObjectStore
    {
        private readonly List<StoredObject> _objects = new List<StoredObject>();
        private readonly Dictionary<long, StoredObject> _byId = new Dictionary<long, StoredObject>();
        private long _nextId = 1;

        public ObjectStore() { UIds = new UIds(this); }

        public UIds UIds { get; private set; }

        public StoredObject this[long id]
        {
            get
            {
                lock (_objects)
                {
                    StoredObject obj;
                    if (!_byId.TryGetValue(id, out obj))
                        throw new KeyNotFoundException("No stored object with id " + id);
                    return obj;
                }
            }
        }

        public void Add(StoredObject obj)
        {
            lock (_objects)
            {
                if (obj.Id != 0) return;
                obj.Id = _nextId++;
                obj.ObjectStore = this;
                _objects.Add(obj);
                _byId[obj.Id] = obj;
            }
        }

        /// <summary>Empties the store, as a new media centre's would be.</summary>
        public void Clear()
        {
            lock (_objects)
            {
                _objects.Clear();
                _byId.Clear();
                UIds = new UIds(this);
            }
        }

        public void Import(Stream stream, object options)
        {
            throw new NotSupportedException("The media-centre stand-in imports no MXF.");
        }

        /// <summary>Snapshot of the stored objects of one type, in the order they joined.</summary>
        public List<T> All<T>()
        {
            lock (_objects) { return _objects.OfType<T>().ToList(); }
        }
    }

    public class StoredObject
    {
        private readonly Guid _guid = Guid.NewGuid();

        public long Id { get; internal set; }
        public ObjectStore ObjectStore { get; internal set; }
        public Guid StoredObjectGuid { get { return _guid; } }

        /// <summary>The UIds that point at this object, oldest first.</summary>
        public StoredList<UId> UIds
        {
            get
            {
                StoredList<UId> list = new StoredList<UId>();
                if (ObjectStore != null)
                    foreach (UId uid in ObjectStore.All<UId>())
                        if (uid.Target == this) list.Add(uid);
                return list;
            }
        }

        public void Update() { Join(); }
        public void Update(UpdateDelegate change) { change(); Join(); }
        public void Lock() { }
        public void Unlock() { }

        internal void Join()
        {
            if (Id == 0) Util.DefaultObjectStore.Add(this);
        }
    }

    public class UId : StoredObject
    {
        private StoredObject _target;

        internal UId(string text) { Text = text; }

        public string Text { get; private set; }
        /// <summary>The text after the last '!'.</summary>
        public string IdValue { get { return Text.Substring(Text.LastIndexOf('!') + 1); } }

        public StoredObject Target
        {
            get { return _target; }
            set
            {
                if (value != null) value.Join();
                _target = value;
            }
        }
    }

    public class UIds
    {
        private readonly ObjectStore _store;
        private readonly Dictionary<string, UId> _byText = new Dictionary<string, UId>();

        internal UIds(ObjectStore store) { _store = store; }

        public UId FindOrCreate(string text)
        {
            lock (_byText)
            {
                UId uid;
                if (!_byText.TryGetValue(text, out uid))
                {
                    uid = new UId(text);
                    _store.Add(uid);
                    _byText[text] = uid;
                }
                return uid;
            }
        }

        internal UId Find(string text)
        {
            lock (_byText)
            {
                UId uid;
                _byText.TryGetValue(text, out uid);
                return uid;
            }
        }
    }

    /// <summary>A collection kept by a stored object; what it takes joins the store.</summary>
    public class StoredList<T> : IEnumerable<T> where T : StoredObject
    {
        private readonly List<T> _items = new List<T>();
        private readonly Action<T> _added;

        public StoredList() { }
        internal StoredList(Action<T> added) { _added = added; }

        public T First { get { lock (_items) { return _items.FirstOrDefault(); } } }
        public bool Empty { get { lock (_items) { return _items.Count == 0; } } }

        public void Add(T item)
        {
            item.Join();
            lock (_items)
            {
                if (_items.Contains(item)) return;
                _items.Add(item);
            }
            if (_added != null) _added(item);
        }

        public bool Remove(T item) { lock (_items) { return _items.Remove(item); } }
        public void Clear() { lock (_items) { _items.Clear(); } }
        public bool Contains(T item) { lock (_items) { return _items.Contains(item); } }

        /// <summary>The item that the UId of this text points at, or null.</summary>
        public T WithUId(string text)
        {
            UId uid = Util.DefaultObjectStore.UIds.Find(text);
            T target = (uid == null) ? null : uid.Target as T;
            return (target != null && Contains(target)) ? target : null;
        }

        internal void Sort(Comparison<T> comparison) { lock (_items) { _items.Sort(comparison); } }

        public IEnumerator<T> GetEnumerator()
        {
            List<T> snapshot;
            lock (_items) { snapshot = new List<T>(_items); }
            return snapshot.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>A view over every stored object of one type, as the store's collection classes give.</summary>
    public class StoredObjects<T> : IEnumerable<T>, IDisposable
    {
        private readonly Func<IEnumerable<T>> _source;

        public StoredObjects(ObjectStore store) : this(() => store.All<T>()) { Store = store; }
        internal StoredObjects(Func<IEnumerable<T>> source) { _source = source; Store = Util.DefaultObjectStore; }

        protected ObjectStore Store { get; private set; }

        public T First { get { return _source().FirstOrDefault(); } }

        /// <summary>The first stored object that matches, else a new one that joins the store.</summary>
        protected T FindOrCreate(Func<T, bool> match, Func<T> create)
        {
            T found = _source().FirstOrDefault(match);
            if (found == null)
            {
                found = create();
                Store.Add(found as StoredObject);
            }
            return found;
        }

        public IEnumerator<T> GetEnumerator() { return _source().ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }
    }

    /// <summary>Tells the desktop indexer that items changed; here it only counts the notifications.</summary>
    public class WDSHelper : IDisposable
    {
        public static int Notifications { get; private set; }

        public void NotifyIndexerItemsChanged() { Notifications++; }
        public void Dispose() { }
    }
}

namespace Microsoft.MediaCenter.Store.MXF
{
    public static class MxfExporter
    {
        /// <summary>Writes each stored object's type and Id.</summary>
        public static void Export(ObjectStore store, System.Xml.XmlWriter writer, bool all)
        {
            writer.WriteStartElement("MXF");
            foreach (StoredObject obj in store.All<StoredObject>())
            {
                writer.WriteStartElement(obj.GetType().Name);
                writer.WriteAttributeString("id", obj.Id.ToString());
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
    }
}

// Namespaces that src/ imports without using a type from them.
namespace Microsoft.MediaCenter.Store.Search { /// <summary>Marker: src/ imports this namespace only.</summary>
    internal static class Marker { } }
namespace Microsoft.MediaCenter.Store.BrowsingIndex { /// <summary>Marker: src/ imports this namespace only.</summary>
    internal static class Marker { } }
