/*
 * Shows one tab's state by switching between its active and inactive objects according to whether
 * a given id matches its own. It also writes one name into every label and toggles an optional
 * lock overlay.
 */
using UnityEngine;
using UnityEngine.UI;

public class TabButton : MonoBehaviour
{
    [SerializeField] private int id = 0;
    [SerializeField] private GameObject activeObject = default;
    [SerializeField] private GameObject deactiveObject = default;
    [SerializeField] private GameObject lockObject = default;            
    [SerializeField] private Text[] nameTexts = default;

    public virtual void ActiveTab(int activeId)
    {
        // The active and inactive objects are used without a null check, unlike lockObject.
        activeObject.SetActive(activeId == id);
        deactiveObject.SetActive(!(activeId == id));        
    }

    public void SetName(string name)
    {
        for (int i = 0; i < nameTexts.Length; ++i)
        {
            nameTexts[i].text = name;
        }        
    }

    public void SetLock(bool isLock)
    {
        if (lockObject != null)
        {
            lockObject.SetActive(isLock);
        }
    }
}
