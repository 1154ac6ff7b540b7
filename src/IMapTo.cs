/*
 * Step after From, which gives the chosen destination property either a fixed value or a named
 * source property.
 */
using System;
using System.Linq.Expressions;

namespace DataAbstractor
{
    public interface IMapTo<TDestination, TSource>
    {
        IMapFrom<TDestination, TSource> Value(object value);
        IMapFrom<TDestination, TSource> To(Expression<Func<TSource, object>> source);
    }
}
