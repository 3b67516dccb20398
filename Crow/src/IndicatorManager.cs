using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps one edge arrow per angle sector and shows it only while some tracked enemy lies outside
/// the camera bounds in that sector.
/// </summary>
public class IndicatorManager : MonoBehaviour
{
    [System.Serializable]
    class Angle
    {
        public float angle;
        public float range;
    }

    [SerializeField] private Camera cam;
    [SerializeField] private GameObject indicaotrResource;
    /// <summary>
    /// Each entry is a sector centre and range. indicators[i] serves angles[i].
    /// </summary>
    [SerializeField] private Angle[] angles;

    // Master switch for the "where are monsters?" direction arrows along the
    // camera bounds edge. Set to false to hide the indicators.
    [SerializeField] private bool showEnemyDirectionIndicators = true;

    List<Transform> enemyTransforms = new List<Transform>();
    List<EnemyIndicator> indicators = new List<EnemyIndicator>();

    // Reusable scratch buffers for Update(). Cleared at the start of each use.
    private readonly List<Transform> _outBuffer = new List<Transform>();
    private readonly List<Transform> _angleBuffer = new List<Transform>();

    // One indicator is created per entry of the angles array.
    private void Awake()
    {
        // Decided once in Awake. Turning the flag on later builds no indicators, and AddEnemy
        // keeps ignoring enemies.
        if (!showEnemyDirectionIndicators)
        {
            // Skip building the indicator pool entirely and disable Update().
            enabled = false;
            return;
        }
        for (int i = 0; i < angles.Length; i++)
        {
            GameObject obj = Instantiate(indicaotrResource, transform);
            indicators.Add(obj.GetComponent<EnemyIndicator>());
        }
    }

    public void RemoveAll()
    {
        enemyTransforms.Clear();
    }

    public void AddEnemy(Transform tr)
    {
        if (!showEnemyDirectionIndicators) return;
        // Duplicates are not checked. A transform added twice counts twice in its sector.
        enemyTransforms.Add(tr);
    }

    public void RemoveEnemy(Transform tr)
    {
        if (enemyTransforms.Contains(tr))
        {
            // Removes only one occurrence.
            enemyTransforms.Remove(tr);
        }
    }

    void Update()
    {
        if (enemyTransforms.Count == 0)
        {
            SetAllIndicatorsInactive();
            return;
        }

        Bounds cameraBounds = cam.OrthographicBounds();
        Vector3 center = cam.transform.position;
        Rect safeArea = Singleton<GameManager>.Instance.GetSafeArea();
        Vector2 uiArea = GetUiArea();

        // Collect the enemies outside the camera bounds into a reusable buffer.
        _outBuffer.Clear();
        for (int i = 0; i < enemyTransforms.Count; i++)
        {
            Transform t = enemyTransforms[i];
            // Destroyed enemies are skipped but stay in the list until removed.
            if (t != null && !cameraBounds.Contains(t.position))
            {
                _outBuffer.Add(t);
            }
        }

        if (_outBuffer.Count == 0)
        {
            SetAllIndicatorsInactive();
            return;
        }

        for (int i = 0; i < angles.Length; i++)
        {
            _angleBuffer.Clear();

            for (int j = 0; j < _outBuffer.Count; j++)
            {
                // Angles are measured from the camera position, not from the bounds centre.
                if (Util.GetAngle(center, _outBuffer[j].position).IsCombine(angles[i].angle, angles[i].range))
                {
                    _angleBuffer.Add(_outBuffer[j]);
                }
            }

            // Show the indicator for this sector if an off-screen monster
            // falls into it, positioned on the camera edge by SetTarget.
            // Hide the indicator when no monsters fall into this sector.
            if (_angleBuffer.Count > 0)
            {
                // The first enemy found in the sector sets the arrow. The count covers all of
                // them. Positioning before activation keeps the first visible frame correct.
                indicators[i].SetTarget(cam, _angleBuffer[0], _angleBuffer.Count, cameraBounds, safeArea, uiArea);
                if (!indicators[i].gameObject.activeSelf)
                {
                    indicators[i].gameObject.SetActive(true);
                }
            }
            else
            {
                indicators[i].gameObject.SetActive(false);
            }
        }
    }

    private void SetAllIndicatorsInactive()
    {
        for (int i = 0; i < indicators.Count; i++)
        {
            indicators[i].gameObject.SetActive(false);
        }
    }

    private Vector2 GetUiArea()
    {
        SafeArea safeArea = GetComponentInParent<SafeArea>(true);
        // Includes inactive parents. Falls back to this object's own rect when there is no
        // SafeArea.
        return safeArea != null ? safeArea.GetComponent<RectTransform>().rect.size : GetComponent<RectTransform>().rect.size;
    }
}
