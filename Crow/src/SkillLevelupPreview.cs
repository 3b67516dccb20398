/*
 * Builds a preview row that compares a skill's current value with its value at the next level,
 * choosing the label and format from the skill's type and data. Labels come from TextManager, with
 * built-in translations used when the key has no text.
 */
using System;

public static class SkillLevelupPreview
{
    public const string Damage = "Skill/Upgrade/Effect/Damage";
    public const string DamageIncrease = "Skill/Upgrade/Effect/DamageIncrease";
    public const string ProcChance = "Skill/Upgrade/Effect/ProcChance";

    public static StatAbilityList.Data Create(SkillList.Data skill)
    {
        var info = skill.limitInfo;
        // Clamped so that at max level the preview repeats the current level; for example, level
        // 10 with Max_Level 10 previews 10.
        var previewLevel = Math.Min(skill.level + 1, info.Max_Level);
        var preview = new StatAbilityList.Data
        {
            value = skill.GetCurrentSkillCoefficientViewValue(),
            nextValue = skill.GetSkillCoefficientViewValue(previewLevel)
        };

        // The first matching branch wins, so an active skill always gets the damage label,
        // whatever its other fields hold.
        if (info.Skill_Type == Chart.SkillType.Active)
        {
            SetPercentage(preview, Damage);
        }
        else if (info.Skill_Coefficient_Rate_Value == 0 && info.Skill_Percent_Rate != 0)
        {
            preview.value = skill.GetCurrentSkillProcChance();
            preview.nextValue = skill.GetSkillProcChance(previewLevel);
            SetPercentage(preview, ProcChance);
        }
        else if (info.Passive_Stat_Type != Chart.Stat.None)
        {
            // Only the stat type is set here; the display name and format are left untouched by
            // this method.
            preview.type = info.Passive_Stat_Type;
        }
        else if (skill.id == 51000 || skill.id == 52000 || skill.id == 53000 || skill.id == 55000)
        {
            SetPercentage(preview, DamageIncrease);
        }
        else
        {
            // For everything else, the value is shown to two decimals with no percent sign, under
            // the equip-effect label.
            preview.displayName = TextManager.Get("Skill/Name/Equip_Effect");
            preview.displayDecimals = 2;
            preview.displayPercent = false;
        }

        return preview;
    }

    private static void SetPercentage(StatAbilityList.Data preview, string key)
    {
        preview.displayName = GetText(key);
        preview.displayDecimals = 2;
        preview.displayPercent = true;
    }

    private static string GetText(string key)
    {
        var value = TextManager.Get(key);
        // A lookup that gives back an empty string or the key itself counts as missing text.
        if (!string.IsNullOrEmpty(value) && value != key)
            return value;

        // English is used when no TextManager instance exists.
        var locale = Singleton<TextManager>.HasInstance
            ? Singleton<TextManager>.Instance.locale
            : Locale.EN;
        return GetFallbackText(key, locale);
    }

    /// <summary>
    /// Unknown keys come back unchanged, and locales not listed get the English text.
    /// </summary>
    public static string GetFallbackText(string key, Locale locale)
    {
        switch (key)
        {
            case Damage:
                switch (locale)
                {
                    case Locale.KOR: return "스킬 피해";
                    case Locale.JP: return "スキルダメージ";
                    case Locale.TW: return "技能傷害";
                    case Locale.PT: return "Dano da habilidade";
                    default: return "Skill DMG";
                }

            case DamageIncrease:
                switch (locale)
                {
                    case Locale.KOR: return "스킬 피해 증가";
                    case Locale.JP: return "スキルダメージ増加";
                    case Locale.TW: return "技能傷害增加";
                    case Locale.PT: return "Aumento de dano";
                    default: return "Skill DMG Boost";
                }

            case ProcChance:
                switch (locale)
                {
                    case Locale.KOR: return "발동 확률";
                    case Locale.JP: return "発動確率";
                    case Locale.TW: return "觸發機率";
                    case Locale.PT: return "Chance de ativação";
                    default: return "Proc Chance";
                }

            default:
                return key;
        }
    }
}
