// Stand-in for the Dec library: the Dec base class and the by-name database of decs. Not the library.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dec
{
    /// <summary>A named definition. Game content subclasses it and registers instances in the Database.</summary>
    public partial class Dec
    {
        public string DecName { get; set; }
        /// <summary>Runs once the decs are loaded; report problems through reporter.</summary>
        public virtual void PostLoad(Action<string> reporter) { }
        public override string ToString() => DecName;
    }

    /// <summary>Decs by name, per type. A dec is listed under its own type and every base type up to (not including) Dec.</summary>
    public static partial class Database
    {
        static readonly Dictionary<Type, Dictionary<string, Dec>> ByName = new();
        static readonly Dictionary<Type, List<Dec>> ByType = new();
        internal static int Version;

        static IEnumerable<Type> Keys(Type t)
        {
            for (; t != null && t != typeof(Dec); t = t.BaseType) yield return t;
        }

        /// <summary>Makes a dec of type T with this name and registers it.</summary>
        public static T Create<T>(string decName) where T : Dec, new()
        {
            var dec = new T { DecName = decName };
            Register(dec);
            return dec;
        }

        /// <summary>Registers a dec under its runtime type and its bases. A name already taken in those types throws.</summary>
        public static void Register(Dec dec)
        {
            if (dec == null) throw new ArgumentNullException(nameof(dec));
            if (string.IsNullOrEmpty(dec.DecName)) throw new ArgumentException("a dec needs a DecName");
            foreach (var t in Keys(dec.GetType()))
                if (ByName.TryGetValue(t, out var d) && d.ContainsKey(dec.DecName))
                    throw new InvalidOperationException($"{t.Name} '{dec.DecName}' is already registered");
            foreach (var t in Keys(dec.GetType()))
            {
                if (!ByName.TryGetValue(t, out var names)) ByName[t] = names = new Dictionary<string, Dec>(StringComparer.Ordinal);
                if (!ByType.TryGetValue(t, out var list)) ByType[t] = list = new List<Dec>();
                names[dec.DecName] = dec;
                list.Add(dec);
            }
            Version++;
        }

        /// <summary>Null when no dec of that type has that name.</summary>
        public static Dec Get(Type type, string decName) =>
            decName != null && ByName.TryGetValue(type, out var names) && names.TryGetValue(decName, out var d) ? d : null;

        internal static Dec[] ListOf(Type type) => ByType.TryGetValue(type, out var l) ? l.ToArray() : Array.Empty<Dec>();

    }

    public static partial class Database<T> where T : Dec
    {
        static T[] _list = Array.Empty<T>();
        static int _version = -1;

        /// <summary>Every registered dec of type T (including subclasses), in registration order.</summary>
        public static T[] List
        {
            get
            {
                if (_version != Database.Version) { _list = Database.ListOf(typeof(T)).Cast<T>().ToArray(); _version = Database.Version; }
                return _list;
            }
        }
        /// <summary>Null when no dec of type T has that name.</summary>
        public static T Get(string decName) => Database.Get(typeof(T), decName) as T;

    }
}
