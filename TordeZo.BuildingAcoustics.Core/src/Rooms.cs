/*
 * Maps each Room value to its localized display text from the resources. A value outside None,
 * Source, Receiving and Any, such as an integer cast to Room, throws ArgumentOutOfRangeException
 * naming the room argument.
 */
using TordeZo.BuildingAcoustics.Core.Properties;

namespace TordeZo.BuildingAcoustics.Core
{
    public static class Rooms
    {
        public static string RoomToString(Room room)
        {
            return room switch
            {
                Room.None => Resources.Enum_Room_None,
                Room.Source => Resources.Enum_Room_Source,
                Room.Receiving => Resources.Enum_Room_Receiving,
                Room.Any => Resources.Enum_Room_Any,
                _ => throw new System.ArgumentOutOfRangeException(nameof(room), room, null)
            };
        }
    }
}
