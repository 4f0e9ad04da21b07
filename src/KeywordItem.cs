/*
 * One parsed trending keyword; Fetch sorts by Rank and upper-cases State.
 */
namespace SelroDex
{
    internal class KeywordItem
    {
        public string Id;
        public string Keyword;
        public string State;
        public int Rank;
    }
}
