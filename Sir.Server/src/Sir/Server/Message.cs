/*
 * Holds one decoded datagram from the peer process: the sender's client id, a force flag, the
 * parameter id that picks how Program handles it, and the raw payload bytes. Program builds one in
 * ReadMessage, and HandleMessage dispatches on MessagePID.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Sir.Server.GeneratedCode;
using Sir.Server.GeneratedCode.Enums;
using static Sir.Server.GeneratedCode.Structs;
using BA = TordeZo.BuildingAcoustics.Core;

namespace Sir.Server
{
    class Message
    {
        // class attributes
        int _clientId;
        bool _forceMessage;
        CParams.Enum _messagePID;
        /// <summary>
        /// Starts as an empty array, but the constructor stores the caller's array reference as
        /// given, without copying it.
        /// </summary>
        byte[] _messagePayload = new byte[0];

        // class properties
        public int ClientId { get => _clientId; private set => _clientId = value; }
        public bool ForceMessage { get => _forceMessage; private set => _forceMessage = value; }
        public CParams.Enum MessagePID { get => _messagePID; private set => _messagePID = value; }
        public byte[] MessagePayload { get => _messagePayload; private set => _messagePayload = value; }
        /// <summary>
        /// Reads the first four payload bytes as an unsigned integer in host byte order and casts
        /// it to a parameter id. A payload shorter than four bytes makes BitConverter throw.
        /// </summary>
        public CParams.Enum MessagePayloadAsParam { get => (CParams.Enum)BitConverter.ToUInt32(_messagePayload, 0); 
            // Writes into the existing payload array rather than replacing it, so the array must
            // already be at least four bytes long.
            private set => BitConverter.GetBytes((uint)value).CopyTo(_messagePayload, 0); }
        // static methods
        public static String MessageName(CParams.Enum messagePID) { return messagePID.ToString(); }

        // constructor
        public Message(int clientId, bool forceMessage, CParams.Enum messagePID, byte[] messagePayload) {
            ClientId = clientId;
            ForceMessage = forceMessage;
            MessagePID = messagePID;
            MessagePayload = messagePayload;
        }

    }
}
