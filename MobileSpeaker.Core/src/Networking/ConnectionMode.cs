/*
 * The two transports a connection can use: USB or Wi-Fi.
 */
namespace MobileSpeaker.Core.Networking;
public enum ConnectionMode { Usb, Wifi }
