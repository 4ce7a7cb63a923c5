namespace Teldalix.Network.Core
{
    /// <summary>
    /// The kind of client a player is, kept in its PhotonPlayerHelper.PlayerTypeKey property.
    /// </summary>
    public enum ApplicationClientType
    {
        Guest,
        Headset
    }

    /// <summary>
    /// Event codes of in-room commands that GuestXrHeadless has no constant of its own for.
    /// </summary>
    public static class InRoomEventData
    {
        public const byte SetAgentLookAt = 25;
    }
}
