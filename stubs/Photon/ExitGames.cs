// Stand-in for the part of Photon's ExitGames.Client.Photon namespace that this project calls.
namespace ExitGames.Client.Photon
{
    public enum DebugLevel { OFF, ERROR }

    public enum ConnectionProtocol { Udp }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public bool Reliability;
    }

    /// <summary>An event as a client receives it: its code and the payload its sender raised.</summary>
    public class EventData
    {
        public byte Code;
        public object CustomData;
    }
}
