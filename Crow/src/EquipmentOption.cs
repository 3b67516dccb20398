/*
 * Plain data record for one option: lock and best-grade flags, grade, ability, value.
 */
using UnityEngine;

public class EquipmentOption
{
    public bool isLock;
    public bool isBestGrade;
    public GameData.Grade grae;
    public GameData.UpgradeAbility ability;
    public double val;
}
