/*
 * Fills one chat message view from a ChatList.Data row, including the level-prefixed nickname,
 * message text and time, and sizes the cell and bubble to fit the text. Each UI reference is
 * optional, and a null one just skips that part.
 */
using UnityEngine;
using UnityEngine.UI;
using Crow.Guild;

public class ChatItem : MonoBehaviour
{
	[SerializeField] private Image characterImage;
	[SerializeField] private Text nickNameText;
	[SerializeField] private Text messageText1;
	[SerializeField] private Text messageText2;
	[SerializeField] private Text timeText;
	[SerializeField] private float defaultHeight;
	[SerializeField] private RectTransform messageFrameRT;
	[SerializeField] private float frameWidth;
	[SerializeField] private float frameMaxWidth;
	[SerializeField] private GridLayoutGroup grid;

	/// <summary>
	/// Argument 0 is the level string and argument 1 is the display name, each wrapped in its own
	/// rich-text color.
	/// </summary>
	private const string nicknameFormat = "<color=#FDD817>{0}</color>  <color=#10F3FD>{1}</color>"; 

	public void SetData(ChatList.Data data)
	{
		if (nickNameText != null) {
			string level = data.playerData.Level.ToLevelString();
			GuildNickname.Bind(
				nickNameText, data.inDate, data.nickName,
				name => string.Format(nicknameFormat, level, name));
		}

		if(messageText1 != null && messageText2 != null)
		{
			messageText1.text = data.msg;
			messageText2.text = data.msg;
			// Cell height grows by how far the text's preferred height exceeds its minimum:
			// defaultHeight 80 with preferred 60 and min 20 gives 120.
			if(grid != null) grid.cellSize = new Vector2(grid.cellSize.x, defaultHeight + (messageText1.preferredHeight - messageText1.minHeight));
			// Bubble width is preferred text width plus frameWidth, capped at frameMaxWidth.
			if(messageFrameRT != null) messageFrameRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, messageText1.preferredWidth + frameWidth > frameMaxWidth ? frameMaxWidth : messageText1.preferredWidth + frameWidth);
		}

		if(timeText != null)
		{
			timeText.text = data.time;
		}
	}
}
