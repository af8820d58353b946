// Stand-in for where the session looks from (ZNet): its reference position, and the simulation
// distance the server gives every game.
using UnityEngine;

public partial class ZNet
{
    public Vector3 GetReferencePosition() => m_referencePosition;

    public SimulationDistance GetSyncedSimulationDistance() => ZoneSystem.instance.m_simulationDistance;
}
