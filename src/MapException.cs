/*
 * Raised when a map is incomplete, is unknown under EnforcePreMapping, or is given a second
 * completion callback.
 */
namespace DataAbstractor
{
    public class MapException : DataAbstractorException
    {
        public MapException(string message)
            : base(message)
        {
        }
    }
}
