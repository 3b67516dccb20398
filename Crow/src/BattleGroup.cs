/*
 * Manages one group of enemies placed on the battle background. SetData clears any previous
 * enemies, moves the group to the data's location and starts a delayed Spawn coroutine. Spawn gets
 * each enemy from BattleManager at a random offset, registers it there and tracks it in
 * currentEnemies. Dead can schedule a respawn once the group is empty, and RemoveCharacter hands
 * every tracked enemy back. Each new spawn first stops the stored coroutine, so at most one spawn
 * is pending.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using static Chart;

public class BattleGroup : MonoBehaviour
{
    /// <summary>
    /// Half-extents of the random spawn box around the group's plane position, giving offsets from
    /// -1 to 1 on each axis.
    /// </summary>
    private static float randomSpawnWidth = 1f;
    private static float randomSpawnHeight = 1f;

    List<CharacterEnemy> currentEnemies = new List<CharacterEnemy>();
    private EnemyGroup groupData = null;
    private Coroutine spawnCoroutine = null;

    [SerializeField] private bool isDebug;

    public List<CharacterEnemy> GetCharacters()
    {
        // Dead enemies can stay in currentEnemies until Dead removes them, so only living ones are
        // copied out.
        var list = new List<CharacterEnemy>(currentEnemies.Count);
        for (var i = 0; i < currentEnemies.Count; i++)
        {
            if (currentEnemies[i].IsAlive)
            {
                list.Add(currentEnemies[i]);
            }
        }

        return list;
    }

    public void RemoveCharacter()
    {
        for (var i = 0; i < currentEnemies.Count; i++)
        {
            // Each enemy is deactivated and passed to PutCharacter only while a BattleManager
            // exists.
            currentEnemies[i].gameObject.SetActive(false);
            if (Singleton<BattleManager>.HasInstance)
            {
                Singleton<BattleManager>.Instance.PutCharacter(currentEnemies[i]);
            }
        }

        currentEnemies.Clear();
        // Stopping the pending spawn keeps it from adding enemies after the list was cleared.
        if (spawnCoroutine != null)
        {
            StopCoroutine(spawnCoroutine);
        }
    }

    public void SetData(EnemyGroup data)
    {
        // The background is needed to map locationX and locationY to a world position; on null
        // data the current group is left as it is.
        if (data == null || Singleton<BattleManager>.Instance.background == null)
        {
            return;
        }

        this.RemoveCharacter();

        this.transform.position = Singleton<BattleManager>.Instance.background.GetPosition(data.locationX, data.locationY);

        this.groupData = data;

        if (spawnCoroutine != null)
        {
            this.StopCoroutine(spawnCoroutine);
        }

        this.spawnCoroutine = this.StartCoroutine(this.Spawn(this.groupData.startSpawnTime));
    }

    public CharacterEnemy GetBossCharacter()
    {
        for (var i = 0; i < currentEnemies.Count; i++)
        {
            if (currentEnemies[i].enemyType == EnemyType.Boss)
                return currentEnemies[i];
        }
        return null;
    }

    void Update()
    {
    }

    public void AddChaseTarget(Character target)
    {
        for (int i = 0; i < currentEnemies.Count; i++)
        {
            currentEnemies[i].ChasePlayer(target);
        }
    }
    public void Dead(CharacterEnemy character)
    {
        if (currentEnemies.Contains(character))
        {
            currentEnemies.Remove(character);
        }

        // A respawn happens only when the last enemy dies and is not a boss. For example, a group
        // of three with respawnTime 5 refills five seconds after the third death.
        if (currentEnemies.Count == 0 && character.enemyType != EnemyType.Boss
            && 0f < this.groupData.respawnTime
            && Singleton<BattleManager>.Instance.IsSpawnAvailable())
        {
            if (spawnCoroutine != null)
            {
                this.StopCoroutine(spawnCoroutine);
            }
            this.spawnCoroutine = this.StartCoroutine(this.Spawn(this.groupData.respawnTime));
        }
    }

    private IEnumerator Spawn(float delay)
    {
        if (0f < delay)
        {
            yield return Yielders.Get(delay);
        }

        // Availability is checked again after the delay, because it may change while waiting.
        if (Singleton<BattleManager>.Instance.IsSpawnAvailable())
        {
            Singleton<BattleManager>.Instance.spawnEnemyCount += this.groupData.enemyDatas.Length;
            for (var i = 0; i < this.groupData.enemyDatas.Length; i++)
            {
                CharacterEnemy enemy = (CharacterEnemy)Singleton<BattleManager>.Instance.GetCharacter("Enemy/" + this.groupData.enemyDatas[i].info.Res_Name);
                var pos = BattlePlane.ToPlane(this.transform.position) + new Vector2(UnityEngine.Random.Range(-randomSpawnWidth, randomSpawnWidth), UnityEngine.Random.Range(-randomSpawnHeight, randomSpawnHeight));
                enemy.transform.position = BattlePlane.SetPlane(enemy.transform.position, pos);
                enemy.SetData(this.groupData.enemyDatas[i], this);
                enemy.Init();
                enemy.Patrol();

                currentEnemies.Add(enemy);

                Singleton<BattleManager>.Instance.AddEnemyIndicator(enemy.transform);
                Singleton<BattleManager>.Instance.AddEnemy(enemy);

            }
        }

        // A null handle tells later callers that no spawn is pending.
        spawnCoroutine = null;
    }

}
