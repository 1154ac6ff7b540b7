/*
 * Holds the property-by-property plan for copying one source type into one destination type, and
 * carries it out. The constructor pairs each writable destination property with a readable source
 * property of the same name where the types allow. The fluent builders then overwrite entries
 * through SetMap with a fixed value, another source property or an ignore marker. Perform walks
 * the plan, converting or rebuilding values, then runs the optional completion callback. A null
 * entry marks a property that is still unmapped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace DataAbstractor
{
    class MapEntry
    {
        /// <summary>
        /// One planned assignment: read ToClassMember when it is set, otherwise use the fixed
        /// Value; Ignore skips the property.
        /// </summary>
        internal class MapValue
        {
            public object Value { get; set; }

            public PropertyInfo ToClassMember { get; set; }

            public bool Ignore { get; set; }
        }
        private readonly Dictionary<PropertyInfo, MapValue> mapping;
        private readonly PropertyInfo[] sourceClassGetters;

        public MapEntry(Type destination, Type source)
        {
            Destination = destination;
            Source = source;
            var destinationClassSetters = Destination.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(i => i.CanWrite);
            sourceClassGetters = Source.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(i => i.CanRead).ToArray();
            mapping = destinationClassSetters.ToDictionary(
                    i => i,
                    i =>
                        {
                            var sourceProperty = sourceClassGetters.FirstOrDefault(j => j.Name == i.Name);
                            // An entry stays null when no source property shares the name, or when
                            // the destination is a non-enumerable class whose type differs from
                            // the source's, such as Address from AddressDto, which then needs an
                            // explicit map. String counts as enumerable, so it pairs by name.
                            return sourceProperty == null || (i.PropertyType.IsClass && sourceProperty.PropertyType != i.PropertyType && !i.PropertyType.GetInterfaces().Contains(typeof(IEnumerable))) ? null : new MapValue { ToClassMember = sourceProperty };
                        });
        }

        public Type Destination { get; private set; }
        public Type Source { get; private set; }

        public Action<object, object> AbstractionComplete { get; set; }

        public bool IsFullyMapped
        {
            get
            {
                return !FieldsNotMapped.Any();
            }
        }

        public IEnumerable<string> FieldsNotMapped
        {
            get
            {
                return mapping.Where(i => i.Value == null).Select(i => i.Key.Name);
            }
        }

        public void Perform(object destination, object source, bool deepCopy)
        {
            // Unmapped entries are reached here only when Copy allows incomplete maps; they are
            // skipped along with ignored ones.
            foreach (var item in mapping.Where(i => i.Value != null && !i.Value.Ignore))
            {
                // A fixed Value of null clears the destination property on every copy.
                object value = item.Value.ToClassMember != null ? item.Value.ToClassMember.GetValue(source, null) : item.Value.Value;
                if (value != null)
                {
                    Type type = value.GetType();
                    // A Nullable<T> property converts to T, so long? becomes long.
                    Type propertyType = Nullable.GetUnderlyingType(item.Key.PropertyType) ?? item.Key.PropertyType;
                    if (type.IsClass && type != typeof (string))
                    {
                        if (deepCopy || !item.Key.PropertyType.IsInstanceOfType(value))
                        {
                            // The nested value is rebuilt as the destination property's type,
                            // through its own map; a shallow copy rebuilds it only when the
                            // property cannot hold it.
                            value = DataAbstractor.To(item.Key.PropertyType, value, deepCopy);
                        }
                    }
                    // A value of another value type, such as an int for a long? property, is
                    // converted to the property's type.
                    else if (type != propertyType && propertyType.IsValueType && !propertyType.IsEnum && value is IConvertible)
                    {
                        value = Convert.ChangeType(value, propertyType, CultureInfo.InvariantCulture);
                    }
                }
                item.Key.SetValue(destination, value, null);
            }

            if (AbstractionComplete != null)
            {
                AbstractionComplete(destination, source);
            }
        }

        /// <summary>
        /// Returns false and changes nothing when no writable destination property has that name;
        /// comparing with the default pair works because every real key has a non-null
        /// PropertyInfo.
        /// </summary>
        public bool SetMap(string destination, MapValue value)
        {
            var valueToSet = mapping.FirstOrDefault(i => i.Key.Name == destination);
            if (valueToSet.Equals(default(KeyValuePair<PropertyInfo, MapValue>)))
            {
                return false;
            }
            mapping[valueToSet.Key] = value;
            return true;
        }

    }
}
