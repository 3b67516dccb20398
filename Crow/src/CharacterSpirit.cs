/*
 * Shows the equipped spirit's sprite and makes it trail the player. UpdateSpirit loads the sprite,
 * or hides the object when nothing is equipped. Update eases the spirit toward an offset on the
 * side the player faces and flips it to match, but only after SetCharacter has supplied the
 * player.
 */
using UnityEngine;

public class CharacterSpirit : MonoBehaviour
{
    [SerializeField] private SpriteRenderer spriteRenderer;
    [SerializeField] private Vector3 leftOffset;
    [SerializeField] private Vector3 rightOffset;
    [SerializeField] private float speed = 3.0f;

    private CharacterPlayer player;
    private PetList.Data data;

    public void UpdateSpirit()
    {
        data = Singleton<DataManager>.Instance.GetEquipSpirit();
        gameObject.SetActive(data != null);
        if (data != null)
        {
            spriteRenderer.gameObject.SetActive(true);
            spriteRenderer.sprite = BundleManager.Load<Sprite>("Graphic/Pet/" + data.info.SpiritStat_Name);
        }
        else
        {
            spriteRenderer.gameObject.SetActive(false);
        }
    }

    public void SetCharacter(CharacterPlayer character)
    {
        player = character;
    }
    private void Update()
    {
        if (player != null && data != null)
        {
            // Moves a fixed fraction of the remaining gap each frame, so it slows as it nears the
            // offset; speed 3 at 0.016 s per frame covers about 4.8% of the gap.
            Vector3 direction = (player.direction == Character.Direction.Left ? player.transform.position + leftOffset : player.transform.position + rightOffset) - transform.position;
            Vector3 move = direction * Time.deltaTime * speed;
            transform.position += move;

            // Faces its direction of travel, or follows the player's direction once nearly still.
            if (move.magnitude > 0.001f)
            {
                SetVisualScale(move.x < 0f ? -1f : 1f);
            }
            else
            {
                SetVisualScale(player.direction == 0 ? 1f : -1f);
            }
        }
    }

    /// <summary>
    /// Skips redundant writes; it also resets y and z to 1.
    /// </summary>
    private void SetVisualScale(float x)
    {
        Vector3 scale = spriteRenderer.transform.localScale;
        if (Mathf.Approximately(scale.x, x) && Mathf.Approximately(scale.y, 1f) && Mathf.Approximately(scale.z, 1f))
        {
            return;
        }

        spriteRenderer.transform.localScale = new Vector3(x, 1f, 1f);
    }
}
