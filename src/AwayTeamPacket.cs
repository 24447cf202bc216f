using Android.Util;
using System;

namespace ArtemisAway {
    /**
     * Base class for all packets that can be sent between the game server and the client.
     */
    public abstract class AwayTeamPacket {

        /// <summary>
        /// Every packet is a 24-byte header of six big-endian ints followed by a type-specific
        /// payload. The header fields are marker, total length, origin, a zero field, payload
        /// length and type, so the header is 6 × 4 = 24 bytes.
        /// </summary>
        public const String TAG = "AwayTeamPacket";

        public const int HEADER_LENGTH = 24;       // size of the common packet header

        /// <summary>
        /// ParsePacket rejects any buffer whose first four bytes differ from this marker, so both
        /// ends must use the same value.
        /// </summary>
        private const int header = unchecked((int)0xDEADBEEF);     // unique 4 byte value that identifies Away Team packets

        /// <summary>
        /// Type numbers go out at offset 20 and are matched in ParsePacket, so every value must
        /// stay distinct across both ranges.
        /// </summary>
        internal const int SET_ROLE_PACKET      = 5000;    // assigns a role to a player/client

        internal const int READY_PACKET         = 5001;    // asserts that the player is ready to start the next round

        internal const int OBJECT_SELECTED_PACKET   = 5002;    // asserts that the specified game object is being selected
        internal const int BLASTER_FIRED_PACKET     = 5003;    // indicates that a blaster was fired, possibly striking the specified object
        internal const int POWER_CELL_PACKET        = 5004;    // indicates that a power cell was used for the specified object
        internal const int GRENADE_EXPLODES_PACKET  = 5005;    // indicates that a grenade was used for the specified object
        internal const int UPDATE_SCORE_PACKET      = 5006;    // updates the player stats for a specific object
        internal const int MEDIKIT_USED_PACKET      = 5007;    // indicates that a medikit was used to repair the specified role
        internal const int OBJECT_SCANNED_PACKET    = 5008;
        internal const int OBJECT_ACTIVE_PACKET     = 5009;
        internal const int COMMS_MESSAGE_PACKET     = 5010;
        internal const int OBJECT_ANALYZED_PACKET   = 5011;
        internal const int OBJECT_REPAIRED_PACKET   = 5012;

        internal const int WELCOME_PACKET       = 1000;    // acknowledges that the client is connected to a game server
        internal const int VERSION_PACKET       = 1001;    // identifies the game server version

        internal const int ROLE_STATUS_PACKET   = 1002;    // indicates the status of the specified player
        internal const int PAUSE_PACKET         = 1003;    // indicates that the server is pausing active gameplay
        internal const int GAME_OBJECT_PACKET   = 1004;    // indicates the status of the specified object
        internal const int PLAYER_STATS_PACKET  = 1005;    // indicates the player status summary for this game
        internal const int GAME_OVER_PACKET     = 1006;    // indicates the end game message
        internal const int SCENARIO_PACKET      = 1007;    // indicates random seeding for a scenario to configure

        internal const int SCORE_SCENARIO_STATE = 52;   // UpdateScorePacket category: scenario state
        /// <summary>
        /// For example, resource index 3 gives category 70 + 3 = 73.
        /// </summary>
        internal const int SCORE_BLOOD_SAMPLE   = 70;   // UpdateScorePacket category: 70 + resource index

        // server origin packet constants
        protected const int ORIGIN_SERVER = 1;
        /// <summary>
        /// The origin is written at offset 8; ParsePacket hands the received origin to the new
        /// packet unchanged.
        /// </summary>
        protected const int ORIGIN_CLIENT = 2;

        // fields available to all packets
        private readonly int length;   // length of the packet
        private readonly int origin;
        private readonly int packet_type;
        /// <summary>
        /// This starts as the payload length. GetPayloadLength and GetPacketBuffer both read it, so
        /// it also fills the payload-length field of the header.
        /// </summary>
        protected int remaining_bytes;

        /**
         * Subclasses should implement this to provide the bytes that compose the packet for outbound delivery.
         */
        public abstract byte[] ToByteArray();

        /**
         * Subclasses should implement this to parse the bytes that make up the packet for incoming messages.
         */
        public abstract void ParsePayload(byte[] buffer);

        /**
         * Constructs a new packet of the specified type of a given size
         */
        protected AwayTeamPacket(int type, int origin, int payload_length) {
            this.packet_type = type;
            // The total length includes the header, so a 29-byte payload gives 29 + 24 = 53.
            this.length = payload_length + HEADER_LENGTH;
            this.origin = origin;
            this.remaining_bytes = payload_length; // as we parse, this will decrease
        }


        /**
         * Returns the packet type
         */
        public int GetPacketType() {
            return packet_type;
        }

        /**
         * Returns the payload length, which is dependent on the packet type.
         */
        public int GetPayloadLength() {
            return remaining_bytes;
        }

        /**
         * Returns a byte array that contains the header for this packet.
         * @param payload_length the length of the payload data that will follow the header
         */
        protected byte[] GetPacketBuffer(int payload_length) {
            // The runtime zero-fills the new array, so any payload bytes a subclass does not write
            // go out as zero.
            var buffer = new byte[payload_length + HEADER_LENGTH];
            // The order and offsets here must match the reads in ParsePacket; changing only one
            // side breaks every packet.
            CopyIntToByteArray(header, buffer, 0); 
            CopyIntToByteArray(length, buffer, 4);
            CopyIntToByteArray(origin, buffer, 8);
            CopyIntToByteArray(0, buffer, 12); // always 0
            CopyIntToByteArray(remaining_bytes, buffer, 16);
            CopyIntToByteArray(packet_type, buffer, 20);
            return buffer;
        }

        /**
         * Takes a byte array read in from a socket and parses it into one of several available message types.
         */
        public static AwayTeamPacket ParsePacket(byte[] buffer) {
            // A buffer shorter than 24 bytes throws ArgumentException from CopyIntFromByteArray
            // rather than returning null.
            if (CopyIntFromByteArray(buffer, 0) != header) {
                Log.Debug(TAG, "Error: Packet header not present. Terminating connection");
                return null; // flag that the connection should be terminated
            }

            int length = CopyIntFromByteArray(buffer, 4);
            int origin = CopyIntFromByteArray(buffer, 8);
            CopyIntFromByteArray(buffer, 12); // dummy field == always 0
            int payload_length = CopyIntFromByteArray(buffer, 16);
            int type = CopyIntFromByteArray(buffer, 20);

            AwayTeamPacket request = null;

            // Only the header has been read here. The caller must still pass the payload alone to
            // ParsePayload on the returned packet. The packet's length is rebuilt from
            // payload_length, not from the length field read above.
            switch (type) {
                case WELCOME_PACKET: request = new WelcomePacket(type, origin, payload_length); break;
                case VERSION_PACKET: request = new VersionPacket(type, origin, payload_length); break;
                case ROLE_STATUS_PACKET: request = new RoleStatusPacket(type, origin, payload_length); break;
                case PAUSE_PACKET: request = new PausePacket(type, origin, payload_length); break;
                case GAME_OBJECT_PACKET: request = new GameObjectPacket(type, origin, payload_length); break;
                case PLAYER_STATS_PACKET: request = new PlayerStatsPacket(type, origin, payload_length); break;
                case GAME_OVER_PACKET: request = new GameOverPacket(type, origin, payload_length); break;
                case SCENARIO_PACKET: request = new ScenarioPacket(type, origin, payload_length); break;
                case SET_ROLE_PACKET: request = new SetRolePacket(type, origin, payload_length); break;
                case READY_PACKET: request = new ReadyPacket(type, origin, payload_length); break;
                case OBJECT_SELECTED_PACKET: request = new ObjectSelectedPacket(type, origin, payload_length); break;
                case BLASTER_FIRED_PACKET: request = new BlasterFiredPacket(type, origin, payload_length); break;
                case POWER_CELL_PACKET: request = new PowerCellPacket(type, origin, payload_length); break;
                case GRENADE_EXPLODES_PACKET: request = new GrenadeExplodesPacket(type, origin, payload_length); break;
                case UPDATE_SCORE_PACKET: request = new UpdateScorePacket(type, origin, payload_length); break;
                case MEDIKIT_USED_PACKET: request = new MedikitUsedPacket(type, origin, payload_length); break;
                case OBJECT_SCANNED_PACKET: request = new ObjectScannedPacket(type, origin, payload_length); break;
                case OBJECT_ACTIVE_PACKET: request = new ObjectActivePacket(type, origin, payload_length); break;
                case COMMS_MESSAGE_PACKET: request = new CommsMessagePacket(type, origin, payload_length); break;
                case OBJECT_ANALYZED_PACKET: request = new ObjectAnalyzedPacket(type, origin, payload_length); break;
                case OBJECT_REPAIRED_PACKET: request = new ObjectRepairedPacket(type, origin, payload_length); break;
                // An unknown type also returns null, so the caller cannot tell it apart from a
                // missing marker.
                default: Log.Debug(TAG, "Error: Packet type not found. Terminating connection"); break;
            }
            return request;
        }

        /**
         * Converts the next four bytes at the specified offset in the array into an int.
         * Makes the byte[] to int code easier to isolate for debugging.
         */
        protected static int CopyIntFromByteArray(byte[] source, int offset) {
            // A null array and a too-short array both throw ArgumentException.
            if (source == null) {
                throw new ArgumentException("Source array cannot be null");
            }
            if (source.Length < offset + 4) {
                throw new ArgumentException("Not enough room in the source array");
            }
            // Big-endian: the bytes 00 00 01 2C give 300. C# bytes are unsigned, so only the top
            // byte shifted by 24 supplies the sign; FF FF FF FE gives -2.
            return  source[offset + 3]|
                    (source[offset + 2] <<8 )|
                    (source[offset + 1] <<16)|
                    (source[offset + 0] << 24);
        }

        /**
         * Converts an int into the 4 bytes at the specified offset in the destination array.
         * Makes the int to byte[] code easier to isolate for debugging.
         */
        protected static void CopyIntToByteArray(int source, byte[] destination, int offset) {
            if (destination == null) {
                throw new ArgumentException("Destination array cannot be null");
            }
            if (destination.Length < offset + 4) {
                throw new ArgumentException("Not enough room in the destination array");
            }
            // This writes the most significant byte first, as the inverse of CopyIntFromByteArray:
            // 300 becomes 00 00 01 2C.
            destination[offset + 0] = (byte)(source >> 24);
            destination[offset + 1] = (byte)(source >> 16);
            destination[offset + 2] = (byte)(source >> 8);
            destination[offset + 3] = (byte)(source);
        }

        /**
         * Copies 2 bytes from the source array at the specified offset and converts 
         * them to a short value.
         */
        protected static short CopyShortFromByteArray(byte[] source, int offset) {
            if (source == null) {
                throw new ArgumentException("Source array cannot be null");
            }
            if (source.Length < offset + 2) {
                throw new ArgumentException("Not enough room in the source array");
            }
            // The int result is cast to short, which restores the sign: FF FE gives 0xFFFE, which
            // becomes -2.
            return (short)(    (source[offset + 1])|
                            ( (source[offset + 0] << 8)));
        }

        /**
         * Copies a 2 byte short into the destination byte array at 
         * the specified offset.
         */
        protected static void CopyShortToByteArray(short source, byte[] destination, int offset) {
            if (destination == null) {
                throw new ArgumentException("Destination array cannot be null");
            }
            if (destination.Length < offset + 2) {
                throw new ArgumentException("Not enough room in the destination array");
            }
            // Only the low 16 bits are written, high byte first.
            destination[offset + 0] = (byte)(source >> 8);
            destination[offset + 1] = (byte)(source);
        }
    }
}
