/*
 * Extension wrappers over DataAbstractor. The copy methods fill and return the destination so
 * calls can chain, and To builds a deep copy as the requested type.
 */
namespace DataAbstractor
{
    public static class LinqExtensions
    {
        public static TDestination DeepCopyFrom<TDestination>(this TDestination destination, object source)
        {
            DataAbstractor.Copy(destination, source, true);
            return destination;
        }

        public static TDestination ShallowCopyFrom<TDestination>(this TDestination destination, object source)
        {
            DataAbstractor.Copy(destination, source, false);
            return destination;
        }

        /// <summary>
        /// Always performs a deep copy.
        /// </summary>
        public static TDestination To<TDestination>(this object source) where TDestination : class, new()
        {
            return (TDestination)DataAbstractor.To(typeof(TDestination), source, true);
        }
    }
}
