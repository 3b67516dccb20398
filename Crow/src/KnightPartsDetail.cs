/*
 * Declares a MonoBehaviour with no members, so attaching it to a GameObject adds nothing.
 */
using Crow.Guild;
using UnityEngine;
using UnityEngine.UI;
using User;

public class KnightPartsDetail : MonoBehaviour
{
}
