// Stand-in for the M2Mqtt library (uPLibrary.Networking.M2Mqtt): the MQTT client members the
// program calls, handed on to MQTTnet.
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Packets;
using MQTTnet.Protocol;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    /// <summary>
    /// Only TLS 1.2 here; M2Mqtt's enum also has None, SSLv3, TLSv1_0 and TLSv1_1.
    /// </summary>
    public enum MqttSslProtocols
    {
        TLSv1_2
    }

    public class MqttClient
    {
        private readonly IMqttClient _client;
        private readonly string _brokerHostName;
        private readonly int _brokerPort;
        private readonly bool _secure;
        private readonly X509Certificate _caCert;
        private readonly X509Certificate _clientCert;
        private readonly MqttSslProtocols _sslProtocol;
        private readonly RemoteCertificateValidationCallback _validationCallback;
        // Subscriptions asked for before the connection is up are sent once it is.
        private readonly List<MqttTopicFilter> _pendingSubscriptions = new List<MqttTopicFilter>();
        /// <summary>
        /// Ids returned here come from this local counter, which wraps to 0 after 65535, and are
        /// not the packet ids MQTTnet sends; M2Mqtt returns the id of the packet it sent.
        /// </summary>
        private ushort _messageId;

        public event EventHandler<MqttMsgPublishEventArgs> MqttMsgPublishReceived;
        public event EventHandler<MqttMsgSubscribedEventArgs> MqttMsgSubscribed;
        public event EventHandler<MqttMsgUnsubscribedEventArgs> MqttMsgUnsubscribed;

        public MqttClient(string brokerHostName, int brokerPort, bool secure, X509Certificate caCert,
            X509Certificate clientCert, MqttSslProtocols sslProtocol,
            RemoteCertificateValidationCallback userCertificateValidationCallback)
        {
            _brokerHostName = brokerHostName;
            _brokerPort = brokerPort;
            _secure = secure;
            _caCert = caCert;
            _clientCert = clientCert;
            _sslProtocol = sslProtocol;
            _validationCallback = userCertificateValidationCallback;

            _client = new MqttClientFactory().CreateMqttClient();
            _client.ApplicationMessageReceivedAsync += e =>
            {
                MqttMsgPublishReceived?.Invoke(this, new MqttMsgPublishEventArgs(e.ApplicationMessage.Topic,
                    e.ApplicationMessage.Payload.ToArray()));
                return Task.CompletedTask;
            };
        }

        public string ClientId { get; private set; }

        public bool IsConnected => _client.IsConnected;

        public byte Connect(string clientId)
        {
            ClientId = clientId;

            var builder = new MqttClientOptionsBuilder()
                .WithTcpServer(_brokerHostName, _brokerPort)
                .WithClientId(clientId)
                .WithCleanSession(true);

            if (_secure)
            {
                builder.WithTlsOptions(tls =>
                {
                    tls.UseTls()
                        .WithSslProtocols(_sslProtocol == MqttSslProtocols.TLSv1_2 ? SslProtocols.Tls12 : SslProtocols.None);
                    if (_clientCert != null)
                    {
                        tls.WithClientCertificates(new[] { new X509Certificate2(_clientCert) });
                    }
                    if (_validationCallback != null)
                    {
                        tls.WithCertificateValidationHandler(c =>
                            _validationCallback(this, c.Certificate, c.Chain, c.SslPolicyErrors));
                    }
                });
            }

            var result = _client.ConnectAsync(builder.Build()).GetAwaiter().GetResult();

            if (_client.IsConnected && _pendingSubscriptions.Count > 0)
            {
                var filters = _pendingSubscriptions.ToArray();
                _pendingSubscriptions.Clear();
                SubscribeFilters(filters);
            }

            return (byte)result.ResultCode;
        }

        public void Disconnect()
        {
            if (_client.IsConnected)
            {
                _client.DisconnectAsync().GetAwaiter().GetResult();
            }
        }

        public ushort Subscribe(string[] topics, byte[] qosLevels)
        {
            var filters = new MqttTopicFilter[topics.Length];
            for (int i = 0; i < topics.Length; i++)
            {
                filters[i] = new MqttTopicFilterBuilder().WithTopic(topics[i])
                    .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)qosLevels[i]).Build();
            }

            if (!_client.IsConnected)
            {
                _pendingSubscriptions.AddRange(filters);
                return ++_messageId;
            }

            return SubscribeFilters(filters);
        }

        public ushort Unsubscribe(string[] topics)
        {
            ushort messageId = ++_messageId;
            _pendingSubscriptions.RemoveAll(x => Array.IndexOf(topics, x.Topic) >= 0);

            if (_client.IsConnected)
            {
                var builder = new MqttClientUnsubscribeOptionsBuilder();
                foreach (string topic in topics)
                {
                    builder.WithTopicFilter(topic);
                }
                _client.UnsubscribeAsync(builder.Build()).GetAwaiter().GetResult();
            }

            // Raised even when not connected and nothing was sent; M2Mqtt raises it when the
            // broker's UNSUBACK arrives.
            MqttMsgUnsubscribed?.Invoke(this, new MqttMsgUnsubscribedEventArgs());
            return messageId;
        }

        /// <summary>
        /// Publishes at most once (QoS 0), not retained.
        /// </summary>
        public ushort Publish(string topic, byte[] message)
        {
            var applicationMessage = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(message)
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce)
                .Build();

            _client.PublishAsync(applicationMessage).GetAwaiter().GetResult();
            return ++_messageId;
        }

        private ushort SubscribeFilters(MqttTopicFilter[] filters)
        {
            ushort messageId = ++_messageId;
            var builder = new MqttClientSubscribeOptionsBuilder();
            foreach (var filter in filters)
            {
                builder.WithTopicFilter(filter);
            }

            _client.SubscribeAsync(builder.Build()).GetAwaiter().GetResult();
            // Raised once SubscribeAsync returns, with empty arguments; M2Mqtt raises it when the
            // broker's SUBACK arrives, with the message id and granted QoS levels.
            MqttMsgSubscribed?.Invoke(this, new MqttMsgSubscribedEventArgs());
            return messageId;
        }
    }
}
