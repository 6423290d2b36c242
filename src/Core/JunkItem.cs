namespace ZeroDrag.Core
{
    public sealed class JunkItem
    {
        public string Id;
        public string[] Folders; // full paths; null for one whose root this PC lacks
    }
}
