using UnityEngine;

namespace ShipMaintenance;

/// <summary>
/// Marks an item prefab as one of this plug-in's.
/// </summary>
internal sealed class RuntimeItem : MonoBehaviour
{
}
