/*
 * Entry step of the fluent builder that edits one shared MapEntry; each call changes the cached
 * map immediately. From and Ignore take the destination property name from a lambda and reject any
 * lambda that is not a plain member access. Run installs a typed callback wrapped as an action
 * that takes objects.
 */
using System;
using System.Linq.Expressions;

namespace DataAbstractor
{
    class MapFrom<TDestination, TSource> : IMapFrom<TDestination, TSource>
    {
        private readonly MapEntry mapEntry;
        public MapFrom(MapEntry mapEntry)
        {
            this.mapEntry = mapEntry;
        }

        public IMapTo<TDestination, TSource> From(Expression<Func<TDestination, object>> destination)
        {
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
            string name = ExpressionHelper.GetPropertyName(destination.Body);
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Unable to get member name from destination");
            }
            return new MapTo<TDestination, TSource>(mapEntry, name);
        }

        public IMapFrom<TDestination, TSource> Ignore(Expression<Func<TDestination, object>> destination)
        {
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
            string name = ExpressionHelper.GetPropertyName(destination.Body);
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Unable to get member name from destination");
            }
            // An ignored property counts as mapped, so it no longer blocks IsFullyMapped, but
            // Perform skips it; a name that matches no writable property leaves the map unchanged.
            mapEntry.SetMap(name, new MapEntry.MapValue { Ignore = true });
            return this;
        }

        public IMapFrom<TDestination, TSource> Run(Action<TDestination, TSource> method)
        {
            if (method == null)
            {
                throw new ArgumentNullException("method");
            }
            // A map holds one callback, so a second Run throws, even when it comes from another
            // mapping class.
            if (mapEntry.AbstractionComplete != null)
            {
                throw new MapException("Method is already set when abstraction is complete");
            }
            mapEntry.AbstractionComplete = (destination, source) =>
            {
                // The casts rely on Perform passing the destination and source objects being
                // copied.
                method((TDestination)destination, (TSource)source);
            };
            return this;
        }
    }
}
