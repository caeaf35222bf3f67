/*
 * Holds the Service Bus connection string that message clients are built from.
 */
namespace CYVITIX.Services.Messaging.Models;

public class ServiceBusConfiguration
{
    public string ConnectionString { get; set; } = string.Empty; 
}
