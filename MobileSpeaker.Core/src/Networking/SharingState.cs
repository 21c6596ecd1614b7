/*
 * States of audio sharing: waiting, connected, or stopped.
 */
namespace MobileSpeaker.Core.Networking;
public enum SharingState { Waiting, Connected, Stopped }
