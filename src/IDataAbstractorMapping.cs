/*
 * Contract for the classes that Initialise finds and runs so they can configure maps.
 */
namespace DataAbstractor
{
    public interface IDataAbstractorMapping
    {
        void InitialiseMapping();
    }
}
