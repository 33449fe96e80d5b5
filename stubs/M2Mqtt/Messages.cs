// Stand-in for the M2Mqtt library's message event arguments (uPLibrary.Networking.M2Mqtt.Messages).
using System;

namespace uPLibrary.Networking.M2Mqtt.Messages
{
    public class MqttMsgPublishEventArgs : EventArgs
    {
        public MqttMsgPublishEventArgs(string topic, byte[] message)
        {
            Topic = topic;
            Message = message;
        }

        public string Topic { get; }
        public byte[] Message { get; }
    }

    /// <summary>
    /// Empty; M2Mqtt's carries the message id and granted QoS.
    /// </summary>
    public class MqttMsgSubscribedEventArgs : EventArgs
    {
    }

    public class MqttMsgUnsubscribedEventArgs : EventArgs
    {
    }
}
