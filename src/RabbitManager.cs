/*
 * Opens one broker connection from the configured host, port, credentials and virtual host. It
 * then opens three channels, and each declares the same durable direct exchange and one durable
 * queue bound to it by a routing key. A consumer is attached to the log puller baseline channel.
 * Publish sends UTF-8 text to the exchange under a routing key over any given channel.
 */
using System.Text;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace BLAM.Core
{
    /// <summary>
    /// Connects to the broker and declares the exchange, the three queues and their bindings.
    /// </summary>
    internal class RabbitManager
    {
        private ConfigManager cm;
        private IConnection connection;
        public IModel publishChannelBaseline;
        public IModel readChannelLogPullerBaseline;
        public IModel publishChannelLogPuller;
        public EventingBasicConsumer consumerLogPullerBaseline;

        // Constructor
        public RabbitManager(ConfigManager cm)
        {
            this.cm = cm;
            ConnectionFactory factory = new ConnectionFactory
            {
                HostName = cm.MQ_HOSTNAME,
                Port = int.Parse(cm.MQ_PORT),
                UserName = cm.MQ_USERNAME,
                Password = cm.MQ_PASSWORD,
                VirtualHost = cm.MQ_VIRTUALHOST
            };
            connection = factory.CreateConnection();

            publishChannelBaseline = CreateChannel(cm.MQ_BASELINE_QUEUE_NAME, cm.MQ_BASELINE_ROUTING_KEY);
            readChannelLogPullerBaseline = CreateChannel(cm.MQ_LOGPULLER_BASELINE_QUEUE_NAME, cm.MQ_LOGPULLER_BASELINE_ROUTING_KEY);
            publishChannelLogPuller = CreateChannel(cm.MQ_LOGPULLER_QUEUE_NAME, cm.MQ_LOGPULLER_ROUTING_KEY);
            consumerLogPullerBaseline = new EventingBasicConsumer(readChannelLogPullerBaseline);
            cm.logger.log("INFO", "RabbitManager connected to " + cm.MQ_HOSTNAME + ":" + cm.MQ_PORT, 0);
        }

        // Opens a channel and declares on it the exchange and the queue bound with routingKey
        private IModel CreateChannel(string queueName, string routingKey)
        {
            IModel channel = connection.CreateModel();
            // Redeclaring with matching arguments is a no-op on the broker, so each channel can
            // declare the exchange again.
            channel.ExchangeDeclare(cm.MQ_EXCHANGE_NAME, ExchangeType.Direct, true);
            channel.QueueDeclare(queueName, true, false, false, null);
            channel.QueueBind(queueName, cm.MQ_EXCHANGE_NAME, routingKey);
            return channel;
        }

        public void Publish(string message, string routingKey, IModel channel)
        {
            // Null properties mean defaults; which queue receives the message depends only on the
            // bindings made in CreateChannel.
            channel.BasicPublish(cm.MQ_EXCHANGE_NAME, routingKey, null, Encoding.UTF8.GetBytes(message));
        }
    }
}
