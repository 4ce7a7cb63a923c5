using System;
using System.Collections;
using System.Reflection;
using Kiin.Core.API;
using Teldalix.Network.Core;
using Player = Photon.Realtime.Player;

namespace Teldalix.Photon.Helpers
{
    public static class PhotonPlayerHelper
    {
        public const string PlayerTypeKey = "player_type";

        /// <summary>
        /// The type a player set under PlayerTypeKey, as the enum or its int. A player without one
        /// reads as a guest.
        /// </summary>
        public static ApplicationClientType GetPlayerType(Player player)
        {
            return (ApplicationClientType)Convert.ToInt32(player.CustomProperties[PlayerTypeKey]);
        }
    }

    public static class PunEventData
    {
        /// <summary>
        /// Reads an event payload into a new T, each public property from the entry keyed by its name.
        /// </summary>
        public static T FromData<T>(object data) where T : new()
        {
            Hashtable table = (Hashtable)data;
            T result = new T();
            foreach (PropertyInfo property in typeof(T).GetProperties())
            {
                if (table.ContainsKey(property.Name))
                {
                    property.SetValue(result, Convert.ChangeType(table[property.Name], property.PropertyType));
                }
            }

            return result;
        }
    }

    public static class NetworkTakeHelper
    {
        /// <summary>
        /// One take of the room property "Takes": its "Id" and its "Subtakes".
        /// </summary>
        public static ITakeInfo FromPhotonHashTable(Hashtable take)
        {
            return new TakeInfo((string)take["Id"], (string[])take["Subtakes"]);
        }
    }
}
