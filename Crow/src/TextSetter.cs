/*
 * Fills a UI Text with the string TextManager returns for a key. It does this on enable, also in
 * edit mode, and whenever SetKey changes the key, using the Text on the same object when none is
 * assigned.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class TextSetter : MonoBehaviour
{    
    [SerializeField] private Text text;
    [SerializeField] private string key;

    private void OnEnable()
    {
        if(text == null)
        {
            text = GetComponent<Text>();
        }
        UpdateText();
    }

    public void SetKey(string newKey)
    {
        key = newKey;

        if (text == null)
        {
            text = GetComponent<Text>();
        }
        UpdateText();
    }

    public void UpdateText()
    {
        // Without a Text component, the call does nothing.
        if(text != null)
        {
            text.text = TextManager.Get(key);
        }
    }
}
