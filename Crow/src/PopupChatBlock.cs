/*
 * Lists users blocked through BackendChatManagerV2 and lets each one be unblocked. The list is
 * rebuilt from GetBlockedUsers on open and after each unblock reply, and a null or empty result
 * shows noneObj instead of the list.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class PopupChatBlock : Popup
{
    [SerializeField] private ChatBlockList list;
    [SerializeField] private GameObject noneObj;

    void Start()
    {
        // The row handler is set once. The list is redrawn after every unblock reply, whatever its
        // success value.
        list.SetEvent((ChatBlockList.Data x) => {
            BackendChatManagerV2.Instance.UnBlock(x.uid, x.nickname, (bool callback) => { UpdatePopup(); });
            });
    }

    public override void Open()
    {
        base.Open();
        UpdatePopup();
    }

    public override void UpdatePopup()
    {
        base.UpdatePopup();
        var x = BackendChatManagerV2.Instance.GetBlockedUsers();
        if (x != null && x.Count > 0)
        {
            list.gameObject.SetActive(true);
            noneObj.SetActive(false);
            // Each blocked entry is copied into ChatBlockList.Data with only its uid and nickname.
            List<ChatBlockList.Data> d = new List<ChatBlockList.Data>();
            for (int i = 0; i < x.Count; i++)
            {
                ChatBlockList.Data data = new ChatBlockList.Data();
                data.uid = x[i].uid;
                data.nickname = x[i].nickname;
                d.Add(data);
            }
            list.UpdateList(d);
        }
        else
        {
            list.gameObject.SetActive(false);
            noneObj.SetActive(true);
        }
    }
}
