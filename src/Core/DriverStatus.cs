/*
 * The driver check's result: an outdated flag, a title and detail text.
 */
namespace ZeroDrag.Core
{
    public sealed class DriverStatus
    {
        public bool Outdated;
        public string Title, Detail;
    }
}
