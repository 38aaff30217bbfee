// Stand-in for UnityEngine.Camera: a component only; screen and world points map one to one.
namespace UnityEngine;

public sealed class Camera : Behaviour
{
}
