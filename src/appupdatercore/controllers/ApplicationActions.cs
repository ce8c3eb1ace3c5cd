/*
 * Commands the updater interface can issue, from accepting a step to exiting the application.
 */
namespace appupdatercore.controllers
{
    public enum ApplicationActions
    {
        Accept,
        Cancel,
        MinimizeToTray,
        Exit
    }
}
