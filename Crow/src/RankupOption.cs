/*
 * Holds openStar, lock and best-grade flags, a grade, an ability and a value.
 */
using UnityEngine;

public class RankupOption
{
    public int openStar;
    public bool isLock;
    public bool isBestGrade;
    public GameData.Grade grade;
    public GameData.UpgradeAbility ability;
    public double val;
}
