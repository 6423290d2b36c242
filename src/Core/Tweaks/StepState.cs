namespace ZeroDrag.Core.Tweaks
{
    public enum StepState { Running, Done, Failed, Skipped, Same }
}
