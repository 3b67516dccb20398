/*
 * Shows a floating damage number whose text colour, critical badge, scale and animation clip
 * depend on the critical kind, or a BLOCK label when the damage is not positive. Both overloads
 * position and style the number; only the overload taking a parent also calls Play. Play and
 * Complete keep a static count of instances that were played and not yet completed.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

// 캐릭터 데미지 이펙트 UI 표시
public class EffectDamageNum : Effect
{
    /// <summary>
    /// One row per critical kind; SetDamage uses the first row whose cri matches.
    /// </summary>
    [System.Serializable]
    struct CriData
    {
        public CharacterAttack.CRITICAL cri;
        public Color color;
        public Sprite criSprite;
    }

    [SerializeField]
    private TextMeshPro text;

    [SerializeField]
    private SpriteRenderer criSR;

    [SerializeField]
    private Text textUI;

    [SerializeField]
    private Image criImage;

    [SerializeField]
    private CriData[] criDatas;

    [SerializeField]
    private Vector2 ranPos;

    [SerializeField]
    private Vector2 offset;

    /// <summary>
    /// Indexed by the critical kind cast to int, like aniClips, so both need an entry for each kind
    /// that is used.
    /// </summary>
    [SerializeField]
    private float[] criScale;

    [SerializeField]
    private AnimationClip[] aniClips;

    [SerializeField]
    private Color blockColor;

    /// <summary>
    /// Shared by all instances: played minus completed, never below zero.
    /// </summary>
    public static int ActiveCount { get; private set; }
    private bool counted;

    public void SetDamage(CharacterAttack.CRITICAL cri, double damage)
    {
        if (damage > 0)
        {
            string strDamage = damage.ToCurrencyString();

            if (criSR != null)
                criSR.gameObject.SetActive(false);
            if (criImage != null)
                criImage.gameObject.SetActive(false);

            // If no row matches, both badges stay hidden and the texts keep their previous value.
            for (int i = 0; i < criDatas.Length; i++)
            {
                if (criDatas[i].cri == cri)
                {
                    if (criSR != null && criDatas[i].criSprite)
                    {
                        criSR.gameObject.SetActive(true);
                        criSR.sprite = criDatas[i].criSprite;
                    }

                    if (text != null)
                    {
                        text.text = strDamage;
                        text.color = criDatas[i].color;
                    }

                    if (criImage != null && criDatas[i].criSprite != null)
                    {
                        criImage.gameObject.SetActive(true);
                        criImage.sprite = criDatas[i].criSprite;
                    }

                    if (textUI != null)
                    {
                        textUI.text = strDamage;
                        textUI.color = criDatas[i].color;
                    }

                    break;
                }
            }
        }
        else
        {
            // Zero or negative damage shows BLOCK in blockColor on the UI text only; the
            // TextMeshPro text is left unchanged.
            if (criSR != null)
                criSR.gameObject.SetActive(false);

            if (criImage != null)
                criImage.gameObject.SetActive(false);

            if (textUI != null)
            {
                textUI.color = blockColor;
                textUI.text = "BLOCK";
            }
        }

        // Offset and jitter are added to the current position, so they build on wherever the
        // caller placed the number.
        if (!offset.Equals(Vector2.zero))
        {
            transform.position += (Vector3)offset;
        }
        if (!ranPos.Equals(Vector2.zero))
        {
            transform.position += new Vector3(Random.Range(-ranPos.x, ranPos.x), Random.Range(-ranPos.y, ranPos.y), 0);
        }

        // A kind whose int value is 2 with criScale[2] = 1.5 gives scale (1.5, 1.5, 1).
        transform.localScale = new Vector3(criScale[(int)cri], criScale[(int)cri], 1f);

        ani.clip = aniClips[(int)cri];
        ani.Play();
    }


    public void SetDamage(CharacterAttack.CRITICAL cri, double damage, Transform parent, Vector3 scale, Vector3 position)
    {
        // The local position is set before SetDamage, so offset and jitter apply relative to the
        // parent.
        transform.SetParent(parent);
        transform.localPosition = position;

        SetDamage(cri, damage);
        // The critical scale that SetDamage sets is applied on top of the caller's scale.
        transform.localScale = new Vector3(scale.x * criScale[(int)cri], scale.y * criScale[(int)cri], scale.z);
        Play();
    }

    public override void Play()
    {
        // The flag keeps a replay of a live instance from counting it twice; Complete clears it.
        if (!counted)
        {
            counted = true;
            ActiveCount++;
        }
        base.Play();
    }

    public override void Complete()
    {
        if (counted)
        {
            counted = false;
            ActiveCount = Mathf.Max(0, ActiveCount - 1);
        }
        base.Complete();
    }
}
