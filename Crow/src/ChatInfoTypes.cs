/*
 * Plain data carriers for chat: ChannelInfo holds a channel's identity, membership figures and
 * stored messages, MessageInfo one parsed message, and ChatTime its millisecond Unix timestamp.
 */
using System;
using System.Collections.Generic;
using UniRx;
using Firebase.Auth;
using Firebase.Database;
using Newtonsoft.Json;
using UnityEngine;

public class ChannelInfo
{
    public string ChannelId;
    public string ChannelGroup;
    public string ChannelName;
    public ulong ChannelNumber;
    public int MemberCount;
    public int MaxMembers;
    public long LeaseExpiresAt;
    public List<MessageInfo> Messages = new List<MessageInfo>();
    public Dictionary<string, PlayerInfo> Players = new Dictionary<string, PlayerInfo>();
}

public class MessageInfo
{
    public ulong Index;
    public string Uid;
    public string PushKey;
    public string GamerName;
    public string Message;
    public string Tag;
    public long TimestampMs;
    public string ChannelGroup;
    public string ChannelName;
    public ulong ChannelNumber;
    public MessageType MessageType;
    public ChatTime Time => new ChatTime{ UnixMs = TimestampMs };
}

public struct ChatTime
{
    public long UnixMs;
    /// <summary>
    /// DateTimeOffset.DateTime drops the zero offset, so the result is UTC clock time with
    /// DateTimeKind.Unspecified, not converted to local time.
    /// </summary>
    public DateTime ToDateTime()
    {
        return DateTimeOffset.FromUnixTimeMilliseconds(UnixMs).DateTime;
    }
}

public class PlayerInfo
{
    public string GamerName;
}
