// Stand-in for UnityEngine colliders, rigidbodies and Physics2D (Unity engine), written from the game's calls.
// Nothing is simulated: a raycast hits nothing.
namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }
    public class BoxCollider : Collider { }

    public class Collider2D : Behaviour { }
    public class BoxCollider2D : Collider2D { }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }

    public class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType { get; set; }
    }

    public struct LayerMask
    {
        private int m_Mask;
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
    }

    public struct RaycastHit2D { }

    public static class Physics2D
    {
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask) => default;
    }
}
