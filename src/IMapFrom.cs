/*
 * Fluent steps for configuring one map: From picks a destination property to assign, Ignore leaves
 * one untouched, and Run adds a callback after each copy.
 */
using System;
using System.Linq.Expressions;

namespace DataAbstractor
{
    public interface IMapFrom<TDestination, TSource>
    {
        IMapTo<TDestination, TSource> From(Expression<Func<TDestination, object>> destination);

        IMapFrom<TDestination, TSource> Ignore(Expression<Func<TDestination, object>> destination);

        IMapFrom<TDestination, TSource> Run(Action<TDestination, TSource> method);
    }
}
