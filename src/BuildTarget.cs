/*
 * Lists the build selections the window can pass to the orchestrator.
 */
namespace ZenraNor.InstallerBuilder;

public enum BuildTarget
{
    Client = 0,
    Server = 1,
    BothInstallers = 2,
    FirstGlimpseAndroid = 3,
    FireBuddyAndroid = 4,
    AndroidApps = 5,
    Manufacturer = 6,
    Everything = 7
}
