/*
 * The start-up configuration that the .NET 6+ Windows Forms generator writes for Program.Main; on
 * net48 it is written here by hand: visual styles on, compatible text rendering off.
 */
namespace ZendeNo;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
