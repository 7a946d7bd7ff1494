/*
 * Defines three logging outcome codes, each pinned to a fixed integer.
 */
namespace MiviLin.Elmah.Logic
{
    public enum LogStatus 
    {
        Succeed = 0,
        AlreadyLogged = 1,
        Failed = 2
    }
}
