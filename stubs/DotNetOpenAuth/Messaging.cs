// Stand-in for the messaging types of the DotNetOpenAuth library (namespace
// DotNetOpenAuth.Messaging), which no registry serves: only what the identity provider uses.
namespace DotNetOpenAuth.Messaging
{
    /// <summary>
    /// A channel binding element that protects messages against tampering (signs them).
    /// </summary>
    public interface ITamperProtectionChannelBindingElement
    {
    }
}
