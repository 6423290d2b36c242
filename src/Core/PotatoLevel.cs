namespace ZeroDrag.Core
{
    // The indexes of Potato.Names.
    public enum PotatoLevel { Off, Light, Medium, Full }
}
