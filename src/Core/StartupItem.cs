namespace ZeroDrag.Core
{
    public sealed class StartupItem
    {
        public bool Enabled;
        public string Name, Publisher, Location;
    }
}
