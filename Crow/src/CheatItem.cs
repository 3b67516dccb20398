/*
 * Developer panel row that writes a typed-in amount into one kind of player data, chosen by the
 * serialized type: a currency, a skill, one of three equipment slots or a costume. Each click
 * reads both text fields and sends them straight to int.Parse and double.Parse, so both fields
 * must hold numbers.
 */
using static Chart;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class CheatItem : MonoBehaviour
{
	public enum Type
	{
		None,
		Cost,
		Skill,
		Costume,
		Equipment_Weapon,
		Equipment_Core,
		Equipment_Ring,
	}

	/// <summary>
	/// Chooses which branch ClickApply runs. None reaches the default case and changes nothing.
	/// </summary>
	[SerializeField] Type type;
	[SerializeField] InputField idInput;
	[SerializeField] InputField amountInput;

	public void ClickApply()
	{
		switch (type)
		{
			case Type.Cost:
				{
					var table = DataManager.Instance.GetChart<CoinTable>("Coin");
					// This branch is the only one that parses the id with the current culture. The
					// amount still uses the invariant culture, so "1.5" reads the same on any
					// device.
					var id = int.Parse(idInput.text);
					// SingleOrDefault returns null when no row has this id, so an unknown id
					// changes nothing. Two rows with the same id would make it throw.
					var item = table.rows.SingleOrDefault(x => x.CoinTable_Id == id);
					if (item != null)
					{
						var data = new CostItem.Data()
						{
							type = CostItem.Type.COST,
							costType = item.CoinTable_Title,
							amount = double.Parse(amountInput.text, CultureInfo.InvariantCulture)
						};

						// The coin row's title becomes the currency key of the CostItem.Data that
						// is handed over.
						DataManager.Instance.SetCostData(data);
					}
				}
				break;
			case Type.Skill:
				{
					var skillTable = DataManager.Instance.GetTable<User.SkillData>("SkillData");
					var id = int.Parse(idInput.text, CultureInfo.InvariantCulture);
					skillTable.SetAmount(id, double.Parse(amountInput.text, CultureInfo.InvariantCulture));
					// Runs after the stored amount changes, so the manager refreshes this id with
					// the new value.
					DataManager.Instance.UpdateSkillData(id);
				}
				break;
			case Type.Equipment_Weapon:
				{
					var table = DataManager.Instance.GetTable<User.EquipmentData>("WeaponData");
					var id = int.Parse(idInput.text, CultureInfo.InvariantCulture);
					table.SetAmount(id, double.Parse(amountInput.text, CultureInfo.InvariantCulture));
					DataManager.Instance.UpdateEquipmentData(EquipmentList.Type.Weapon, id);
				}
				break;
			case Type.Equipment_Core:
				{
					var table = DataManager.Instance.GetTable<User.EquipmentData>("CoreData");
					var id = int.Parse(idInput.text, CultureInfo.InvariantCulture);
					table.SetAmount(id, double.Parse(amountInput.text, CultureInfo.InvariantCulture));
					DataManager.Instance.UpdateEquipmentData(EquipmentList.Type.Core, id);
				}
				break;
			case Type.Equipment_Ring:
				{
					var table = DataManager.Instance.GetTable<User.EquipmentData>("RingData");
					var id = int.Parse(idInput.text, CultureInfo.InvariantCulture);
					table.SetAmount(id, double.Parse(amountInput.text, CultureInfo.InvariantCulture));
					DataManager.Instance.UpdateEquipmentData(EquipmentList.Type.Ring, id);
				}
				break;
			case Type.Costume:
				{
					var table = DataManager.Instance.GetTable<User.EquipmentData>("CostumeData");
					var id = int.Parse(idInput.text, CultureInfo.InvariantCulture);
					var value = double.Parse(amountInput.text, CultureInfo.InvariantCulture);
					table.SetAmount(id, value);
					// Costumes are written twice: once in the user table and once on the costume
					// object returned for this id. Equipment goes through UpdateEquipmentData
					// instead.
					DataManager.Instance.GetCostumeData(id).SetAmount(value);
				}
				break;
			default:
				break;
		}
	}
}
