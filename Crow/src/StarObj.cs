/*
 * Activates stars up to index showNum, so showNum 2 lights three stars.
 */
using UnityEngine;

public class StarObj : MonoBehaviour
{
    [SerializeField] private GameObject[] starObjs;

    public void Set(int showNum)
    {
        for (int i = 0; i < starObjs.Length; i++)
        {
            starObjs[i].gameObject.SetActive(showNum >= i);
        }
    }
}
