// Stand-in for the Unity engine's UnityEngine.PhysicsModule assembly: the Rigidbody component, which
// marks an object as physical.
namespace UnityEngine;

public sealed class Rigidbody : Component
{
}
