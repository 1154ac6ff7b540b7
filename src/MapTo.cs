/*
 * Completes a From step for one destination property name and returns a fresh builder over the
 * same map so chaining continues. Value stores a constant that every copy assigns, and To resolves
 * a readable public source property by name and stores it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;

namespace DataAbstractor
{
    class MapTo<TDestination, TSource> : IMapTo<TDestination, TSource>
    {
        private readonly MapEntry mapping;
        private readonly string destinationClassPropertyName;
        public MapTo(MapEntry mapping, string destinationClassPropertyName)
        {
            this.mapping = mapping;
            this.destinationClassPropertyName = destinationClassPropertyName;
        }

        public IMapFrom<TDestination, TSource> Value(object value)
        {
            // The value is not checked here; Perform treats it like a value it read, converting or
            // rebuilding it when its type differs.
            mapping.SetMap(destinationClassPropertyName, new MapEntry.MapValue { Value = value });
            return new MapFrom<TDestination, TSource>(mapping);
        }

        public IMapFrom<TDestination, TSource> To(Expression<Func<TSource, object>> source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            string name = ExpressionHelper.GetPropertyName(source.Body);
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Unable to get member name from source");
            }
            // The lookup is made on TSource by the last member name, so x => x.A.B resolves B on
            // TSource itself, not on A.
            var sourceProperty = typeof(TSource).GetProperties().FirstOrDefault(i => i.Name == name && i.CanRead);
            if (sourceProperty == null)
            {
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "Unable to locate the field {0} in source class", name));
            }

            mapping.SetMap(destinationClassPropertyName, new MapEntry.MapValue { ToClassMember = sourceProperty });
            return new MapFrom<TDestination, TSource>(mapping);
        }
    }
}
