/*
 * Each controller is listed in ActiveInstances under its instance id from Awake until OnDestroy.
 * m_portals holds the views of the portals on that ship.
 */
using System.Collections.Generic;
using UnityEngine;
namespace ValheimVehicles.Controllers;
public class VehiclePiecesController : MonoBehaviour
{
    public static readonly Dictionary<int, VehiclePiecesController> ActiveInstances = new();
    public readonly List<ZNetView> m_portals = new();
    void Awake() => ActiveInstances[GetInstanceID()] = this;
    void OnDestroy() => ActiveInstances.Remove(GetInstanceID());
    public void RemovePiece(ZNetView piece) => m_portals.Remove(piece);
}
