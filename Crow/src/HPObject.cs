/*
 * Tracks a unit's HP in one of two modes. In local mode, Set, ChargeMaxHP, Heal and Damage change
 * currentHP within 0..maxHP, unless isInfinite lets it fall below zero. In that mode a coroutine
 * adds recoverPerSecond for each whole second of active time until HP is full, and kills add
 * recoverPerMonster. Once a guild boss ledger is bound, the local setters and recovery are
 * ignored, and Damage goes through the ledger and copies its remaining and effective HP. Each
 * change calls the hpAction listeners with (max, current).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class HPObject : MonoBehaviour
{
    [SerializeField] private double defaultHP;
    public double maxHP { get; private set; }
    public double currentHP { get; private set; }

    [SerializeField] private bool recoverableZero;

    /// <summary>
    /// Created only by InitCallback, which must run before SetCallback because SetCallback adds to
    /// it without a null check.
    /// </summary>
    private UnityEvent<double, double> hpAction;

    // Guild bosses take their HP from a shared ledger instead of the local pool.
    private Crow.Guild.GuildBossHpLedger guildBossLedger;
    private Func<bool> guildCanHit;
    private Action guildHitCommitted;

    // Recovery settings for ordinary monsters.
    private double recoverPerSecond;
    private double recoverPerMonster;
    private Coroutine recoverCoroutine;
    private float recoveryElapsed;

    public bool isInfinite;

    public bool HasGuildBossLedger => guildBossLedger != null;
    public bool GuildBossIsAlive => guildBossLedger != null && guildBossLedger.IsAlive;

    // From this point Damage never attempts HP recovery, and the live pair
    // is Ledger.Remaining / Ledger.EffectiveHp.
    public void BindGuildBossLedger(
        Crow.Guild.GuildBossHpLedger ledger,
        Func<bool> canHit,
        Action hitCommitted)
    {
        // hitCommitted may be null, but ledger and canHit may not.
        if (ledger == null || canHit == null)
            throw new ArgumentNullException();

        StopRecovery();
        recoverPerSecond = 0d;
        recoverPerMonster = 0d;
        guildBossLedger = ledger;
        guildCanHit = canHit;
        guildHitCommitted = hitCommitted;
        // Keep this false explicitly so a pooled immortal monster cannot bypass the ledger.
        isInfinite = false;
        maxHP = (double)ledger.EffectiveHp;
        currentHP = (double)ledger.Remaining;
    }

    public void UnbindGuildBossLedger()
    {
        // Local HP keeps the values last copied from the ledger.
        guildBossLedger = null;
        guildCanHit = null;
        guildHitCommitted = null;
    }

    public void SetCallback(UnityAction<double, double> callback)
    {
        hpAction.AddListener(callback);
    }

    public void InitCallback()
    {
        if (hpAction == null)
            hpAction = new UnityEvent<double, double>();
        hpAction.RemoveAllListeners();
    }

    public void SetRecoverData(double perSecond, double perMonster)
    {
        if (HasGuildBossLedger)
            return;

        recoverPerSecond = perSecond;
        recoverPerMonster = perMonster;
        // Recovery starts at once if HP is below max and the object is active.
        EnsureRecovery();
    }

    public void RecoverMonsterKill() => RecoverMonsterKill(1);

    // Recovers once for every monster killed.
    public void RecoverMonsterKill(int killCount)
    {
        if (HasGuildBossLedger)
            return;
        // With perMonster at 5 and 3 kills, HP rises by 15, capped at max.
        if (killCount <= 0 || recoverPerMonster <= 0d)
            return;

        currentHP += recoverPerMonster * killCount;
        if (currentHP > maxHP)
            currentHP = maxHP;

        hpAction?.Invoke(maxHP, currentHP);
    }

    private IEnumerator CheckRecover()
    {
        // Ends at full HP, at zero or below unless recoverableZero is set, or when inactive. Resetting to zero drops any
        // overshoot: frames adding up to 1.02 s give one tick, and the 0.02 is discarded.
        while (currentHP < maxHP && (currentHP > 0f || recoverableZero) && gameObject.activeInHierarchy)
        {
            yield return null;
            recoveryElapsed += Time.deltaTime;
            if (recoveryElapsed < 1f)
                continue;

            recoveryElapsed = 0f;
            // Each tick adds the full per-second amount.
            currentHP += recoverPerSecond;
            if (currentHP > maxHP)
                currentHP = maxHP;

            hpAction?.Invoke(maxHP, currentHP);
        }

        recoverCoroutine = null;
    }

    private void EnsureRecovery()
    {
        if (HasGuildBossLedger || recoverCoroutine != null || recoverPerSecond <= 0d || (currentHP <= 0d && !recoverableZero) || currentHP >= maxHP || !gameObject.activeInHierarchy)
            return;

        recoverCoroutine = StartCoroutine(CheckRecover());
    }

    private void StopRecovery()
    {
        if (recoverCoroutine == null)
            return;

        StopCoroutine(recoverCoroutine);
        recoverCoroutine = null;
    }

    // Disabling stops running coroutines, so drop the handle; OnEnable restarts recovery.
    private void OnDisable()
    {
        UnbindGuildBossLedger();
        // Clearing this drops any partial second that had built up.
        recoverCoroutine = null;
        recoveryElapsed = 0f;
    }

    private void OnEnable()
    {
        EnsureRecovery();
    }

    public void Set(float percent)
    {
        if (HasGuildBossLedger)
            return;

        // Uses the stored defaultHP; a defaultHP of 200 at 0.5 gives 100. None of the Set
        // overloads starts recovery.
        maxHP = defaultHP;
        currentHP = maxHP * percent;
    }

    public void Set(double maxHP, float percent)
    {
        if (HasGuildBossLedger)
            return;

        this.defaultHP = maxHP;
        this.maxHP = maxHP;
        this.currentHP = maxHP * percent;
    }

    public void Set(double maxHP)
    {
        if (HasGuildBossLedger)
            return;

        this.defaultHP = maxHP;
        this.maxHP = maxHP;
        this.currentHP = maxHP;
    }

    // Permanently raise this object's max HP.
    public void ChargeMaxHP(double hp)
    {
        if (HasGuildBossLedger)
            return;

        // Current HP rises by the same amount, so the missing HP stays the same: 80/100 charged by
        // 20 becomes 100/120.
        maxHP += hp;
        defaultHP = maxHP;
        currentHP += hp;
    }

    public double Get()
    {
        return this.currentHP;
    }

    public float GetPercent()
    {
        // A maxHP of zero gives NaN or infinity.
        return (float)(currentHP / maxHP);
    }

    public void Damage(double damage)
    {
        // Inactive objects take no damage in either mode.
        if (!gameObject.activeInHierarchy)
            return;

        if (guildBossLedger != null)
        {
            // If the hit is refused or the ledger rejects it, nothing changes and no listeners
            // run.
            if (!guildCanHit() || !guildBossLedger.Apply(damage))
                return;
            maxHP = (double)guildBossLedger.EffectiveHp;
            currentHP = (double)guildBossLedger.Remaining;
            hpAction?.Invoke(maxHP, currentHP);
            guildHitCommitted?.Invoke();
            return;
        }

        currentHP -= damage;
        // With isInfinite set, HP may go negative without being clamped and recovery is not
        // restarted, but listeners are still told.
        if (isInfinite == false)
        {
            if (currentHP < 0)
                currentHP = 0;

            // This reduces to recoverableZero or currentHP above zero.
            if (recoverableZero || currentHP > 0 && recoverableZero == false)
            {
                if (recoverPerSecond > 0d)
                    EnsureRecovery();
            }
        }

        hpAction?.Invoke(maxHP, currentHP);
    }

    public void Heal(double heal)
    {
        if (HasGuildBossLedger)
            return;

        currentHP += heal;
        if (currentHP > maxHP)
            currentHP = maxHP;
        if (currentHP >= maxHP)
            StopRecovery();
        hpAction?.Invoke(maxHP, currentHP);
    }
}
