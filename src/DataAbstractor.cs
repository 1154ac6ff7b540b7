/*
 * Copies public property values from one object to another of a possibly different type, using one
 * cached map for each destination and source type pair. Initialise runs every mapping class found
 * in the loaded assemblies so each can configure maps through Map, and then checks that each
 * cached map is complete. To builds a destination object or collection and fills it through Copy.
 * Copy looks up the map, records the pair on a per-thread stack, and has the map assign each
 * property, which calls back into To for nested objects. The stack lets a source that is reached
 * again during its own copy resolve to the copy already under construction.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace DataAbstractor
{
    public class DataAbstractor
    {
        /// <summary>
        /// Progress of Initialise; with EnforcePreMapping on, Map and GetMap accept new maps only
        /// while this is Initialising.
        /// </summary>
        enum State
        {
            Unknown,
            Initialising,
            Initialised
        }
        /// <summary>
        /// Keyed by destination and source type after proxy types are stripped, filled lazily by
        /// GetMap and shared by every thread.
        /// </summary>
        private static readonly Dictionary<KeyValuePair<Type, Type>, MapEntry> Maps;
        private static State state;
        /// <summary>
        /// Each source object whose copy is being built on this thread, with that copy, innermost
        /// last.
        /// </summary>
        [ThreadStatic]
        private static List<KeyValuePair<object, object>> copiesInProgress;

        static DataAbstractor()
        {
            Maps = new Dictionary<KeyValuePair<Type, Type>, MapEntry>();
            state = State.Unknown;

            // Copy rejects a map with any unmapped destination property unless this is switched
            // off.
            AllPropertiesMustBeMapped = true;
        }

        public static bool AllPropertiesMustBeMapped { get; set; }
        /// <summary>
        /// When set, a new map can be created only while Initialise runs; a lookup of an unknown
        /// pair at any other time throws.
        /// </summary>
        public static bool EnforcePreMapping { get; set; }

        public static void Initialise()
        {
            // Only the first call does the work; a later call, or a reentrant one from a mapping
            // class, returns at once.
            if (state != State.Unknown)
            {
                return;
            }
            state = State.Initialising;
            // Every concrete type implementing IDataAbstractorMapping is instantiated through its
            // parameterless constructor, so each needs one.
            var entries = AppDomain.CurrentDomain.GetAssemblies()
                                   .SelectMany(i => i.GetTypes())
                                   .Where(i => !i.IsInterface && !i.IsAbstract && typeof(IDataAbstractorMapping).IsAssignableFrom(i))
                                   .Select(i => Activator.CreateInstance(i))
                                   .ToArray();
            // Each mapping class registers or edits maps through Map, and all maps for the same
            // pair share one MapEntry.
            foreach (IDataAbstractorMapping entry in entries)
            {
                entry.InitialiseMapping();
            }
            // Completeness is checked only after every mapping class has run, because one class
            // may finish a map that another created.
            foreach (MapEntry map in Maps.Values)
            {
                if (!map.IsFullyMapped)
                {
                    // Joins the names with commas, so Name and Age give "Name, Age".
                    var notMapped = map.FieldsNotMapped.Aggregate(string.Empty, (names, name) => names + (string.IsNullOrEmpty(names) ? string.Empty : ", ") + name);
                    throw new MapException(string.Format(CultureInfo.CurrentCulture, "The mapping for type {0} to {1} is incomplete. Please map the fields: {2}", map.Source, map.Destination, notMapped));
                }
            }
            state = State.Initialised;
        }

        /// <summary>
        /// Calls for the same type pair return builders over the same cached map, so their settings
        /// accumulate.
        /// </summary>
        public static IMapFrom<TDestination, TSource> Map<TDestination, TSource>()
        {
            if (EnforcePreMapping && state != State.Initialising)
            {
                throw new MapException("Unable to create mapping because EnforcePreMapping is enabled and the mapping must be defined during DataAbstractor.Initialise()");
            }
            var map = GetMap(typeof(TDestination), typeof(TSource));
            return new MapFrom<TDestination, TSource>(map);
        }

        public static object To(Type destinationType, object source, bool deepCopy)
        {
            if (destinationType == null)
            {
                throw new ArgumentNullException("destinationType");
            }
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            // A source reached again while its copy is being built, such as a parent through its
            // child, gets that copy rather than a new one that would recurse without end.
            object copy = CopyInProgress(source, destinationType);
            if (copy != null)
            {
                return copy;
            }
            // An array destination is filled as an array of its element type; any other enumerable
            // destination as a List of its first generic argument, so it must be generic and
            // assignable from List.
            if (destinationType.GetInterfaces().Contains(typeof(IEnumerable)))
            {
                var items = source as IEnumerable;
                // A source that is not enumerable gives null instead of throwing.
                if (items == null)
                {
                    return null;
                }
                // For example, int[] gives int and List<Foo> gives Foo.
                Type type = destinationType.IsArray ? destinationType.GetElementType() : destinationType.GetGenericArguments()[0];
                Type listType = typeof(List<>).MakeGenericType(type);
                var list = (IList)Activator.CreateInstance(listType);
                foreach (object item in items)
                {
                    // Strings and value types have no properties to copy, so they are added as they are.
                    if (type.IsValueType || type == typeof(string))
                    {
                        list.Add(item);
                        continue;
                    }
                    // An element already being copied further up the stack, such as a parent
                    // listed in its child's collection, is reused rather than rebuilt.
                    object destination = CopyInProgress(item, type);
                    if (destination == null)
                    {
                        // The element type needs a public parameterless constructor.
                        destination = Activator.CreateInstance(type);
                        Copy(destination, item, deepCopy);
                    }
                    list.Add(destination);
                }
                // The list is needed first because the element count is known only after
                // enumeration ends.
                if (destinationType.IsArray)
                {
                    var array = Array.CreateInstance(type, list.Count);
                    list.CopyTo(array, 0);
                    return array;
                }
                return list;
            }
            else
            {
                // The destination type needs a public parameterless constructor.
                object destination = Activator.CreateInstance(destinationType);
                Copy(destination, source, deepCopy);
                return destination;
            }
        }

        /// <summary>
        /// The map is chosen from the runtime types of both arguments, not from their declared
        /// types.
        /// </summary>
        public static void Copy(object destination, object source, bool deepCopy)
        {
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            var map = GetMap(destination.GetType(), source.GetType());
            if (AllPropertiesMustBeMapped && !map.IsFullyMapped)
            {
                throw new MapException("Not all elements are mapped");
            }
            // A ThreadStatic field starts out null on every thread, so it is created here on first
            // use.
            if (copiesInProgress == null)
            {
                copiesInProgress = new List<KeyValuePair<object, object>>();
            }
            // The pair is pushed before Perform runs, so nested To calls made during Perform can
            // find it.
            copiesInProgress.Add(new KeyValuePair<object, object>(source, destination));
            try
            {
                map.Perform(destination, source, deepCopy);
            }
            finally
            {
                // Popping in finally keeps a failed copy from leaving a stale entry that later
                // copies would wrongly reuse.
                copiesInProgress.RemoveAt(copiesInProgress.Count - 1);
            }
        }

        private static object CopyInProgress(object source, Type destinationType)
        {
            if (copiesInProgress == null)
            {
                return null;
            }
            // LastOrDefault picks the innermost match by reference; when there is none, the
            // default pair's null Value means no copy is in progress.
            return copiesInProgress.LastOrDefault(i => ReferenceEquals(i.Key, source) && destinationType.IsInstanceOfType(i.Value)).Value;
        }

        /// <summary>
        /// Entity Framework proxy types are replaced by their base entity type, so proxies and
        /// plain instances share one map.
        /// </summary>
        private static Type StripType(Type type)
        {
            // Entity Framework hack is applied here. It is a bit ugly, but it works
            if ((type.FullName??string.Empty).StartsWith("System.Data.Entity.DynamicProxies"))
            {
				return type.BaseType;
            }
            return type;
        }

        private static MapEntry GetMap(Type destination, Type source)
        {
            destination = StripType(destination);
            source = StripType(source);
            var key = new KeyValuePair<Type, Type>(destination, source);
            if (Maps.ContainsKey(key))
            {
                return Maps[key];
            }
            if (EnforcePreMapping && state != State.Initialising)
            {
                throw new MapException(string.Format(CultureInfo.CurrentCulture, "No mapping exists between {0} and {1}", source, destination));
            }
            var map = new MapEntry(destination, source);
            Maps.Add(key, map);
            return map;
        }

    }
}
