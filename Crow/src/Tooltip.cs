/*
 * Shows one string in two Text components at once through SetText.
 */
using UnityEngine;
using UnityEngine.UI;

public class Tooltip : MonoBehaviour
{
	[SerializeField]
	private Text text1;

	[SerializeField]
	private Text text2;

	public void SetText(string text)
	{
		text1.text = text;
		text2.text = text;
	}
}
