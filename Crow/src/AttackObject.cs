/*
 * Deals a stored attack's damage to living characters that its 2D or 3D trigger colliders touch,
 * but only while the guild combat generation recorded in SetAttackData is still current.
 */
using UnityEngine;

public class AttackObject : MonoBehaviour
{
    private int guildAttackGeneration;

    public void SetAttackData(CharacterAttack.Data attackData)
    {
        guildAttackGeneration = BattleManager.CurrentGuildCombatGeneration;
        this.attackData = attackData;
    }

    private void Hit(GameObject targetObject)
    {
        // Once the recorded generation stops being current, contacts deal no damage, and without a
        // prior SetAttackData call attackData stays null and nothing is hit.
        if (!BattleManager.IsGuildCombatGenerationCurrent(guildAttackGeneration)) return;
        var character = targetObject.GetComponent<Character>();
        if (character != null && character.IsAlive && attackData != null)
        {
            character.Damage(attackData, true);
        }
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        Hit(collision.gameObject);
    }

    private void OnTriggerEnter(Collider collision)
    {
        Hit(collision.gameObject);
    }

    private CharacterAttack.Data attackData;
}
