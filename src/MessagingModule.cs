/*
 * Declares the messaging module as an IModule with an empty parameterless constructor.
 */
using ServiceRegister;

namespace CYVITIX.Services.Messaging;

public class MessagingModule : IModule
{
    public MessagingModule() { }
 
}
