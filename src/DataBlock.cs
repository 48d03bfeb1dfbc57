/*
 * A data holder with a single Name string.
 */
namespace despatcherLocationPatch
{
    public class DataBlock
    {
        public string Name { get; set; }
    }
}
