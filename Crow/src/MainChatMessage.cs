/*
 * Renders one chat line: SetAuthor binds the author's name through GuildNickname and formats it in
 * color ahead of the message, while Set drops that binding and writes ready-made text.
 */
using Crow.Guild;
using UnityEngine;
using UnityEngine.UI;

public class MainChatMessage : MonoBehaviour
{
    [SerializeField] private Text messageText;

    public void SetAuthor(string uid, string nickname, string message)
    {
        GuildNickname.Bind(messageText, uid, nickname, name => string.Format("<color=#dcbe9e>{0}</color> {1}", name, message));
    }

    public void Set(string formattedText)
    {
        GuildNickname.Clear(messageText);
        messageText.text = formattedText;
    }
}
