/*
 * The two origins an update can be obtained from.
 */
namespace MobileSpeaker.Core.Networking;
public enum UpdateSource { GitHub, Website }
