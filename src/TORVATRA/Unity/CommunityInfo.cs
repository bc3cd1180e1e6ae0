/*
 * Value pair of an availability flag and a title, filled from community JSON during setup.
 */
namespace TORVATRA.Unity
{
    public struct CommunityInfo
    {
        public bool available;
        public string title;

        public CommunityInfo(bool available, string title)
        {
            this.available = available;
            this.title = title;
        }
    }
}
