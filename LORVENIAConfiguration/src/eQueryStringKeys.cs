/*
 * Gathers constant key strings, among them a database key and keys for a range's start and end.
 */
namespace LORVENIA.Configuration
{
    public class eQueryStringKeys
    {
        public const string Name = "Name";
        public const string k_Instance = "Instance";
        public const string k_Database = "db";
        public const string k_RangeFrom = "from";
        public const string k_RangeTo = "to";
    }
}
