using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Holds one fighter's damage values as doubles for very large numbers.
/// </summary>
public class CharacterData
{
    public double normalDamage;                     // 일반 데미지
    public double criDamage;                        // 크리티컬 데미지
    public double upgradeCriDamage;                 // 크리티컬 스킬 강화 1단계 데미지
    public double upgrade2CriDamage;                // 크리티컬 스킬 강화 2단계 데미지

    public CharacterData() { }
}
