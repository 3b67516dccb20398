/*
 * Declares a MonoBehaviour component type that has no members and adds no behaviour.
 */
using Spine.Unity;
using UnityEngine;

public class ProjectileBullet : MonoBehaviour
{
}
