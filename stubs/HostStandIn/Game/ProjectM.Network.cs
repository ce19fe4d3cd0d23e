// Stands in for the game's ProjectM.Network: the local player's components and the chat network events
// (a client's ChatMessageEvent sent by the network layer when tagged SendNetworkEventTag; the server's
// ChatMessageServerEvent arriving as an entity).
using Unity.Collections;
using Unity.Entities;

namespace ProjectM.Network
{
    public enum ChatMessageType { Local }

    public enum ServerChatMessageType { System }

    public struct LocalUser { }
    public struct LocalCharacter { }
    public struct NetworkId { }
    public struct SendNetworkEventTag { }
    public struct User { public ulong PlatformId; }
    public struct FromCharacter { public Entity Character; public Entity User; }
    public struct NetworkEventType { public int EventId; public bool IsAdminEvent; public bool IsDebugEvent; }

    public struct ChatMessageEvent
    {
        public FixedString512Bytes MessageText;
        public ChatMessageType MessageType;
        public NetworkId ReceiverEntity;
    }

    public struct ChatMessageServerEvent
    {
        public FixedString512Bytes MessageText;
        public ServerChatMessageType MessageType;
    }

    public static class NetworkEvents
    {
        public static readonly int EventId_ChatMessageEvent = 1;
    }
}
