namespace ZeroDrag.Core.Tweaks
{
    public enum Tier { Safe, Danger }
}
