/*
 * Fills one currency row: SetType resolves a display name from the Coin chart and loads an icon,
 * while SetAmount and ShowUnavailable write the amount text independently. The name falls back
 * from the localized Coin_Name to Coin_Text and then to the enum name. The guild ticket gets a
 * fixed name override, and Gem_Cash gets a locale-dependent suffix.
 */
using static Chart;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 특정 화폐 하나의 보유량을 표시하는 행 뷰.
/// 표시명은 Coin 시트의 `Coin_Name` 지역화 키 기준이며, 실행 중(play)에만 아이콘을 `BundleManager` 로 불러온다.
/// </summary>
public class CurrencyBalanceItem : MonoBehaviour
{
    [SerializeField]
    private Text nameText;
    [SerializeField]
    private Text amountText;
    [SerializeField]
    private Image iconImage;

    /// <summary>표시명·아이콘 스프라이트 갱신.</summary>
    public void SetType(CostType type)
    {
        var name = type.ToString();
        // Without a DataManager instance the chart lookup is skipped and the enum name is kept.
        var coinTable = Singleton<DataManager>.HasInstance ? Singleton<DataManager>.Instance.GetChart<CoinTable>("Coin") : null;
        if (coinTable?.rows != null)
            foreach (var info in coinTable.rows)
            {
                // Only the first matching row is used; the break below stops the scan at it.
                if (info == null || info.CoinTable_Title != type) continue;

                var localized = TextManager.Get(info.Coin_Name);
                // A localized string equal to its own key counts as a missing translation, so
                // Coin_Text is tried next, then the enum name.
                name = !string.IsNullOrEmpty(localized) && localized != info.Coin_Name ? localized
                     : !string.IsNullOrEmpty(info.Coin_Text) ? info.Coin_Text : name;
                break;
            }

        if (type == CostType.GuildStageTicket)
            name = Crow.Guild.GuildTicketPresentation.Name;
        // The suffix is appended after every other name rule, so it applies whichever name source
        // was chosen.
        if (type == CostType.Gem_Cash)
            name += PaidSuffix();
        if (nameText != null) nameText.text = name;

        if (iconImage != null)
        {
            // Outside play mode the sprite is cleared; the Image is hidden whenever no sprite was
            // loaded.
            iconImage.sprite = Application.isPlaying ? BundleManager.Load<Sprite>(GetIconPath(type)) : null;
            iconImage.enabled = iconImage.sprite != null;
            iconImage.preserveAspect = true;
        }
    }

    /// <summary>
    /// With no TextManager the EN locale is assumed; any unlisted locale also gets " (paid)".
    /// </summary>
    private static string PaidSuffix() => (Singleton<TextManager>.HasInstance ? Singleton<TextManager>.Instance.locale : Locale.EN) switch
    {
        Locale.KOR => " (유료)",
        Locale.JP => " (有償)",
        Locale.TW => " (付費)",
        Locale.PT => " (pagas)",
        _ => " (paid)"
    };

    /// <summary>
    /// 런타임 번들 경로는 Graphic/Cost/ 아래 타입 이름. Artifact 타입이면 Artifact 시트의 Res_Image 를 따른다.
    /// </summary>
    private static string GetIconPath(CostType type)
    {
        if (type == CostType.GuildStageTicket)
            return "Graphic/Cost/GuildStageTicket";

        var name = type.ToString();
        const string ArtifactPrefix = "Artifact_Res_Image_";
        // Example: "Artifact_Res_Image_12" parses id 12 and uses that artifact row's Res_Image; a
        // non-numeric tail, a missing row or an empty Res_Image falls through to the enum-name
        // path.
        if (name.StartsWith(ArtifactPrefix, System.StringComparison.Ordinal)
            && int.TryParse(name.Substring(ArtifactPrefix.Length), out var artifactId)
            && Singleton<DataManager>.HasInstance)
        {
            var artifactTable = Singleton<DataManager>.Instance.GetChart<ArtifactTable>("Artifact");
            if (artifactTable?.rows != null)
                foreach (var info in artifactTable.rows)
                    if (info != null && info.ArtifactTable_Id == artifactId && !string.IsNullOrEmpty(info.Res_Image))
                        return "Graphic/Cost/" + info.Res_Image;
        }

        return "Graphic/Cost/" + name;
    }

    public void SetAmount(double value)
    {
        if (amountText != null)
            amountText.text = value.ToCurrencyString();
    }

    /// <summary>수량 대신 '—' 만 표시.</summary>
    public void ShowUnavailable()
    {
        if (amountText != null)
            amountText.text = "—";
    }
}
