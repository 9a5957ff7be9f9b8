/*
 * Create is the only way a panel is made; its station index picks the panel's name, its tint and
 * the service its trigger starts.
 */
using UnityEngine;

namespace ShipMaintenance;

/// <summary>
/// One service station on the ship: a visible panel with the game's interact trigger, whose
/// interaction begins the local service.
/// </summary>
internal sealed class ServicePanel : MonoBehaviour
{
    internal static readonly string[] Names =
    {
        "Engine repair panel A", "Engine repair panel B", "Engine repair panel C", "Roof electrical panel", "Rear oil fill port", "Apparatus booster"
    };

    internal static ServicePanel Create(int station, Transform parent, Vector3 localPosition)
    {
        // The object's name drops the spaces, so station 0 becomes
        // ShipMaintenance_EnginerepairpanelA.
        var root = new GameObject("ShipMaintenance_" + Names[station].Replace(" ", "")) { layer = 9, tag = "InteractTrigger" };
        root.transform.SetParent(parent, false); root.transform.localPosition = localPosition;
        root.AddComponent<BoxCollider>().size = new Vector3(.7f, .7f, .2f);
        Visuals.Part(root.transform, "Panel", Vector3.zero, new Vector3(.6f, .6f, .08f), Visuals.Paint(Names[station], station == MaintenanceRules.Booster ? new Color(.2f, .45f, .6f) : new Color(.45f, .45f, .42f)), PrimitiveType.Cube);
        var trigger = root.AddComponent<InteractTrigger>();
        trigger.hoverTip = Names[station] + ": hold [E] to service"; trigger.interactable = true;
        // The lambda captures station, so each trigger begins its own station; the argument it is
        // given is ignored.
        trigger.onInteract.AddListener(_ => MaintenanceRuntime.BeginLocal(station));
        return root.AddComponent<ServicePanel>();
    }
}
