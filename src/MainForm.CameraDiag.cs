/*
 * What stops a camera from working on this PC, for the bridge's cameraDiag: Windows' camera-privacy
 * consent (the ConsentStore "webcam" keys, machine-wide and per user, "Allow" or "Deny") read
 * through RegistryString, the portable devices that Wpd lists, and the DSLR's status. WPD is COM
 * and Windows-only, so off Windows it is not reached at all and the answer says so.
 */
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace ZendeNo;

public sealed partial class MainForm
{
    const string WebcamConsent = @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam";

    JsonNode CameraDiag()
    {
        var machine = RegistryString(Registry.LocalMachine, WebcamConsent);
        var user = RegistryString(Registry.CurrentUser, WebcamConsent);
        var o = new JsonObject
        {
            ["machine"] = machine,
            ["user"] = user,
            ["denied"] = machine == "Deny" || user == "Deny",
            ["dslr"] = _dslr.Status(),
        };
        var devices = new JsonArray();
        if (DslrService.Windows)
            try
            {
                foreach (var d in Wpd.List())
                    devices.Add(new JsonObject { ["name"] = d.Name, ["manufacturer"] = d.Manufacturer, ["description"] = d.Description, ["id"] = d.Id });
            }
            catch (Exception e) { o["wpdError"] = e.Message; }
        else o["wpdError"] = "WPD (portable devices) is Windows-only";
        o["devices"] = devices;
        return o;
    }
}
