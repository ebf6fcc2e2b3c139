// Stand-in for Unity.Cinemachine (the camera rig package the game's PlayerCamera drives): not Cinemachine; written from
// the mod's calls, which only switch these behaviours off and back on.
using UnityEngine;

namespace Unity.Cinemachine;

public class CinemachineBrain : MonoBehaviour
{
}

public class CinemachineCamera : MonoBehaviour
{
}
