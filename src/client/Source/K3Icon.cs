/*
 * Severity of the icon a K3Dialog shows, from none through error.
 */
namespace PelraLio
{
    public enum K3Icon
    {
        None = 0,
        Info = 1,
        Warn = 2,
        Question = 3,
        Error = 4,
    }
}
