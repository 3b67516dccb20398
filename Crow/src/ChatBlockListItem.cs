/*
 * Renders one ChatBlockList row by binding its nickname text through GuildNickname, keyed by the
 * row's uid.
 */
using UnityEngine;
using UnityEngine.UI;
using Crow.Guild;

public class ChatBlockListItem : ListItem<ChatBlockList.Data>
{
	[SerializeField] private Text nicknameText;

	public override void SetData(ChatBlockList.Data data)
	{
		base.SetData(data);
		GuildNickname.Bind(nicknameText, data.uid, data.nickname);
	}
}
