namespace ZeroDrag.Core.Tweaks
{
    // Weakest to strongest.
    public enum Restart { None, SignOut, Reboot }
}
