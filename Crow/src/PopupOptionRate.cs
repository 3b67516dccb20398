using System.Linq;
using UnityEngine;

/// <summary>
/// Lists every growth option stat with its value range per grade.
/// </summary>
public class PopupOptionRate : Popup
{
    [SerializeField] private OptionRateList list = null;

    public override void Open()
    {
        base.Open();

        list.UpdateList(Singleton<DataManager>.Instance.GetChart<Chart.GrowthOptionTable>("JobPossesionGacha").rows.ToList());
    }
}
