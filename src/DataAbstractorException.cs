/*
 * Base type of the errors raised by the mapper; MapException derives from it.
 */
using System;

namespace DataAbstractor
{
    public class DataAbstractorException : Exception
    {
        public DataAbstractorException(string message)
            : base(message)
        {
        }
    }
}
