/*
 * Shows an HP bar by scaling a sprite horizontally with the percent and swapping the sprite at set
 * thresholds.
 */
using UnityEngine;

public class HPGaugeObject : MonoBehaviour
{
    [System.Serializable]
    class HPSprite
    {
        public float hp;
        public Sprite sprite;
    }

    [SerializeField] private HPSprite[] hpSprites;
    [SerializeField] private SpriteRenderer bar;

    private float maxWidth;
    private float defaultHeight;


    private Sprite GetSprite(float percent)
    {
        // The first entry whose hp is at or below percent wins, so entries must run from highest
        // to lowest; with thresholds 0.5, 0.2 and 0, a percent of 0.3 picks the 0.2 sprite, and no
        // match clears the sprite.
        for (int i = 0; i < hpSprites.Length; i++)
        {
            if (hpSprites[i].hp <= percent)
            {
                return hpSprites[i].sprite;
            }
        }

        return null;
    }

    private void Awake()
    {
        // Caches the full width so that Set(1) restores the authored scale.
        this.maxWidth = bar.transform.localScale.x;
        this.defaultHeight = bar.transform.localScale.y;
    }

    public void Set(float percent)
    {
        bar.transform.localScale = new Vector3(this.maxWidth * percent, this.defaultHeight, 1);
        bar.sprite = GetSprite(percent);
    }
}
