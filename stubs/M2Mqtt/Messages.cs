// Stand-in for the M2Mqtt library's message event arguments (uPLibrary.Networking.M2Mqtt.Messages).
using System;

namespace uPLibrary.Networking.M2Mqtt.Messages
{
    public class MqttMsgPublishEventArgs : EventArgs
    {
        public MqttMsgPublishEventArgs(string topic, byte[] message, byte qosLevel, bool retain)
        {
            Topic = topic;
            Message = message;
            QosLevel = qosLevel;
            Retain = retain;
        }

        public string Topic { get; }
        public byte[] Message { get; }
        public byte QosLevel { get; }
        public bool Retain { get; }
    }

    public class MqttMsgSubscribedEventArgs : EventArgs
    {
        public MqttMsgSubscribedEventArgs(ushort messageId, byte[] grantedQoSLevels)
        {
            MessageId = messageId;
            GrantedQoSLevels = grantedQoSLevels;
        }

        public ushort MessageId { get; }
        public byte[] GrantedQoSLevels { get; }
    }

    public class MqttMsgUnsubscribedEventArgs : EventArgs
    {
        public MqttMsgUnsubscribedEventArgs(ushort messageId)
        {
            MessageId = messageId;
        }

        public ushort MessageId { get; }
    }
}
