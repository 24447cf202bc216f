/*
 * Defines one class per message passed between the game server and its clients, each holding that
 * message's fields and turning them into bytes and back. A packet is built one of two ways: the
 * typed constructor takes game values and fixes the payload length, while the (type, origin,
 * payload_length) constructor makes an empty packet that ParsePayload then fills. ToByteArray
 * takes a buffer sized by GetPayloadLength from GetPacketBuffer and writes each field at a fixed
 * offset after HEADER_LENGTH. ParsePayload reads the same fields at the same offsets counted from
 * zero, so every layout change has to be made in both methods. Integers go through
 * CopyIntToByteArray and CopyIntFromByteArray, floats travel as their raw 32-bit patterns, and
 * text as a UTF8 byte count followed by the bytes.
 */
using System;
using System.Text;

namespace ArtemisAway {
    /*
     * The packets sent between the game server and its clients.
     * ParsePayload receives the payload alone, read into the start of the buffer (the header has been
     * parsed already); ToByteArray writes the header and then the payload at HEADER_LENGTH.
     * Packets 1000-1007 come from the server, packets 5000-5012 from a client.
     */

    /**
     * The server's greeting: length, UTF8 text.
     */
    public class WelcomePacket : AwayTeamPacket {
        /// <summary>
        /// Stays null until the typed constructor or ParsePayload sets it.
        /// </summary>
        private string message;

        /// <summary>
        /// Builds an empty packet from a header's values; every payload field keeps its default
        /// until ParsePayload runs.
        /// </summary>
        public WelcomePacket(int type, int origin, int payload_length) : base(type, origin, payload_length) {
        }

        /// <summary>
        /// The length counts UTF8 bytes, not characters: "Hi" gives 4 + 2 = 6, but a two-byte
        /// character such as "é" adds 2 bytes, not 1.
        /// </summary>
        public WelcomePacket(string message)
                : base(WELCOME_PACKET, ORIGIN_SERVER, 4 + Encoding.UTF8.GetByteCount(message)) {
            this.message = message;
        }

        public string GetMessage() {
            return message;
        }

        public override byte[] ToByteArray() {
            // The buffer is sized from the length fixed in the constructor, so the message must
            // not change after construction or the text would no longer fit the count.
            byte[] buffer = GetPacketBuffer(GetPayloadLength());
            byte[] text = Encoding.UTF8.GetBytes(message);
            // The count is the encoded byte length, which matches the GetByteCount value used for
            // the payload length, so the text fills the buffer exactly.
            CopyIntToByteArray(text.Length, buffer, HEADER_LENGTH);
            Array.Copy(text, 0, buffer, HEADER_LENGTH + 4, text.Length);
            return buffer;
        }

        public override void ParsePayload(byte[] buffer) {
            // The first int gives the byte count, and decoding starts after it at offset 4; a
            // count of 0 yields an empty string.
            message = Encoding.UTF8.GetString(buffer, 4, CopyIntFromByteArray(buffer, 0));
        }
    }

    /**
     * The server's version: length, UTF8 text.
     */
    public class VersionPacket : AwayTeamPacket {
        private string version;

        public VersionPacket(int type, int origin, int payload_length) : base(type, origin, payload_length) {
        }

        /// <summary>
        /// Uses the same layout as WelcomePacket: a 4-byte byte count, then the UTF8 text.
        /// </summary>
        public VersionPacket(string version)
                : base(VERSION_PACKET, ORIGIN_SERVER, 4 + Encoding.UTF8.GetByteCount(version)) {
            this.version = version;
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so "1.0" and "1.0 " do not match; before a
        /// version is set, only null matches.
        /// </summary>
        public bool Matches(string version) {
            return this.version == version;
        }

        public override byte[] ToByteArray() {
            byte[] buffer = GetPacketBuffer(GetPayloadLength());
            byte[] text = Encoding.UTF8.GetBytes(version);
            CopyIntToByteArray(text.Length, buffer, HEADER_LENGTH);
            Array.Copy(text, 0, buffer, HEADER_LENGTH + 4, text.Length);
            return buffer;
        }

        public override void ParsePayload(byte[] buffer) {
            // Reads the byte count at offset 0 and decodes that many bytes starting at offset 4.
            version = Encoding.UTF8.GetString(buffer, 4, CopyIntFromByteArray(buffer, 0));
        }
    }

    /**
     * The status of each role (0 available, 1 taken, 2 the receiver's own role): team, count, status bytes.
     */
    public class RoleStatusPacket : AwayTeamPacket {
        /// <summary>
        /// Passed through unchanged; nothing in this class reads it back except ToByteArray.
        /// </summary>
        private int team;
        /// <summary>
        /// One byte per role, indexed by role number, so its length is the count written to the
        /// payload.
        /// </summary>
        private byte[] status;

        public RoleStatusPacket(int type, int origin, int payload_length) : base(type, origin, payload_length) {
        }

        /**
         * @param role the role of the client receiving the packet (-1 for none), marked 2
         */
        public RoleStatusPacket(int team, byte[] status, int role)
                : base(ROLE_STATUS_PACKET, ORIGIN_SERVER, 8 + status.Length) {
            this.team = team;
            // The array is cloned so that marking the receiver's role does not change the caller's
            // shared array. For example, status {0,1,0,0,0} with role 2 sends {0,1,2,0,0}, and the
            // payload is 8 + 5 = 13 bytes.
            this.status = (byte[])status.Clone();
            if (role >= 0) {
                this.status[role] = 2;
            }
        }

        /// <summary>
        /// Returns the packet's own array, so writing into the result changes the packet.
        /// </summary>
        public byte[] GetStatus() {
            return status;
        }

        public override byte[] ToByteArray() {
            byte[] buffer = GetPacketBuffer(GetPayloadLength());
            CopyIntToByteArray(team, buffer, HEADER_LENGTH);
            // The count sits between the team and the bytes, so the reader can size its array
            // before it copies.
            CopyIntToByteArray(status.Length, buffer, HEADER_LENGTH + 4);
            Array.Copy(status, 0, buffer, HEADER_LENGTH + 8, status.Length);
            return buffer;
        }

        public override void ParsePayload(byte[] buffer) {
            team = CopyIntFromByteArray(buffer, 0);
            // The array length comes from the payload's count at offset 4, not from the header's
            // payload length.
            status = new byte[CopyIntFromByteArray(buffer, 4)];
            Array.Copy(buffer, 8, status, 0, status.Length);
        }
    }

    /**
     * Pauses or resumes the game: paused (0/1).
     */
    public class PausePacket : AwayTeamPacket {
        /// <summary>
        /// False until set; only the exact value 1 on the wire sets it true.
        /// </summary>
        private bool paused;

        public PausePacket(int type, int origin, int payload_length) : base(type, origin, payload_length) {
        }

        /// <summary>
        /// The flag travels as a full 4-byte int, not a single byte.
        /// </summary>
        public PausePacket(bool paused) : base(PAUSE_PACKET, ORIGIN_SERVER, 4) {
            this.paused = paused;
        }

        public bool IsPaused() {
            return paused;
        }

        public override byte[] ToByteArray() {
            byte[] buffer = GetPacketBuffer(GetPayloadLength());
            CopyIntToByteArray(paused ? 1 : 0, buffer, HEADER_LENGTH);
            return buffer;
        }

        public override void ParsePayload(byte[] buffer) {
            // Any value other than 1, including 2 or -1, reads as not paused.
            paused = CopyIntFromByteArray(buffer, 0) == 1;
        }
    }

    /**
     * The state of one map object: index, object type, angle, distance, selection bits,
     * 4 stats bytes, 5 resistance bytes.
     */
    public class GameObjectPacket : AwayTeamPacket {
        /// <summary>
        /// The slot number given by the sender; ParsePacket takes its own index argument rather
        /// than using this one.
        /// </summary>
        private int index;
        private int object_type;
        /// <summary>
        /// Angle and distance give the object's position; UpdatePacket passes them to SetLocation
        /// in that order.
        /// </summary>
        private float angle;
        private float dist;
        /// <summary>
        /// Holds one bit per role, and the whole int is copied unchanged between the packet and the
        /// object.
        /// </summary>
        private int selection;
        /// <summary>
        /// Byte 2 is the destroyed flag that IsDestroyed tests.
        /// </summary>
        private byte[] stats = new byte[4];
        /// <summary>
        /// Fixed at 5 bytes on the wire, matching the 5-byte copies in both methods.
        /// </summary>
        private byte[] resistance = new byte[5];

        public GameObjectPacket(int type, int origin, int payload_length) : base(type, origin, payload_length) {
        }

        /// <summary>
        /// The payload is 29 bytes: five 4-byte values (index, type, angle, distance, selection),
        /// then 4 stats bytes and 5 resistance bytes.
        /// </summary>
        public GameObjectPacket(int index, AwayTeamObject obj) : base(GAME_OBJECT_PACKET, ORIGIN_SERVER, 29) {
            this.index = index;
            object_type = obj.GetPacketType();
            angle = obj.Angle;
            dist = obj.Dist;
            selection = obj.GetSelectionBits();
            // Stores whatever array GetStats returns, and IsDestroyed can later write into that
            // array.
            stats = obj.GetStats();
            // The resistance array is cloned, so later changes on the object do not alter this
            // packet.
            resistance = (byte[])obj.GetResistance().Clone();
        }

        public int GetIndex() {
            return index;
        }

        /**
         * Returns whether the object is destroyed; an object the client has already destroyed stays so.
         */
        public bool IsDestroyed(AwayTeamObject existing) {
            // This writes 0xff into the packet's stats, so any later UpdatePacket with this packet
            // also passes 0xff on to the object.
            if (existing.HasBeenDestroyed()) {
                stats[2] = 0xff;
            }
            // Two byte values count as destroyed: 0xff and 1. Any other value, such as 0, means
            // the object is still active.
            return stats[2] == 0xff || stats[2] == 1;
        }

        /**
         * Updates an existing object from the packet.
         */
        public void UpdatePacket(AwayTeamObject existing) {
            // Copies every wire field except the index and object type onto the existing object.
            existing.SetLocation(angle, dist);
            existing.SetStats(stats);
            existing.SetResistance(resistance);
            existing.SetSelectionBits(selection);
        }

        /**
         * Creates the object the packet describes.
         */
        public AwayTeamObject ParsePacket(int index) {
            // The index argument is used for the new object instead of the index read from the
            // payload.
            return AwayTeamObject.Create(object_type, angle, dist, stats, resistance, selection, index);
        }

        public override byte[] ToByteArray() {
            byte[] buffer = GetPacketBuffer(GetPayloadLength());
            CopyIntToByteArray(index, buffer, HEADER_LENGTH);
            CopyIntToByteArray(object_type, buffer, HEADER_LENGTH + 4);
            // SingleToInt32Bits keeps the exact bit pattern, so the float comes back unchanged
            // after Int32BitsToSingle, with no rounding.
            CopyIntToByteArray(BitConverter.SingleToInt32Bits(angle), buffer, HEADER_LENGTH + 8);
            CopyIntToByteArray(BitConverter.SingleToInt32Bits(dist), buffer, HEADER_LENGTH + 12);
            CopyIntToByteArray(selection, buffer, HEADER_LENGTH + 16);
            // Stats take offsets 20-23 of the payload and resistance takes 24-28, ending at byte
            // 29, the payload length.
            Array.Copy(stats, 0, buffer, HEADER_LENGTH + 20, 4);
            Array.Copy(resistance, 0, buffer, HEADER_LENGTH + 24, 5);
            return buffer;
        }

        public override void ParsePayload(byte[] buffer) {
            index = CopyIntFromByteArray(buffer, 0);
            object_type = CopyIntFromByteArray(buffer, 4);
            angle = BitConverter.Int32BitsToSingle(CopyIntFromByteArray(buffer, 8));
            dist = BitConverter.Int32BitsToSingle(CopyIntFromByteArray(buffer, 12));
            selection = CopyIntFromByteArray(buffer, 16);
            // The bytes are copied into the existing arrays rather than new ones, so both arrays
            // must already hold at least 4 and 5 bytes.
            Array.Copy(buffer, 20, stats, 0, 4);
            Array.Copy(buffer, 24, resistance, 0, 5);
        }
    }

    /**
     * Each role's hit points and stun level: 5 hit point floats, 5 stun level floats.
     */
    public class PlayerStatsPacket : AwayTeamPacket {
        /// <summary>
        /// Indexed by role 0-4, and both arrays are fixed at 5 entries.
        /// </summary>
        private readonly float[] hit_points = new float[5];
        private readonly float[] stun_level = new float[5];

        public PlayerStatsPacket(int type, int origin, int payload_length) : base(type, origin, payload_length) {
        }

        /// <summary>
        /// The payload is 40 bytes: 5 hit point floats, then 5 stun level floats.
        /// </summary>
        public PlayerStatsPacket(AwayTeamServer server) : base(PLAYER_STATS_PACKET, ORIGIN_SERVER, 40) {
            for (int role = 0; role < 5; role++) {
                hit_points[role] = server.GetHitPoints(role);
                stun_level[role] = server.GetStunLevel(role);
            }
        }

        public float GetHitPoints(int role) {
            return hit_points[role];
        }

        public float GetStunLevel(int role) {
            return stun_level[role];
        }

        public override byte[] ToByteArray() {
            byte[] buffer = GetPacketBuffer(GetPayloadLength());
            for (int role = 0; role < 5; role++) {
                // Role r's hit points sit at offset r*4 and its stun level at 20 + r*4; for role 3
                // these are offsets 12 and 32.
                CopyIntToByteArray(BitConverter.SingleToInt32Bits(hit_points[role]), buffer, HEADER_LENGTH + role * 4);
                CopyIntToByteArray(BitConverter.SingleToInt32Bits(stun_level[role]), buffer, HEADER_LENGTH + 20 + role * 4);
            }
            return buffer;
        }

        public override void ParsePayload(byte[] buffer) {
            for (int role = 0; role < 5; role++) {
                // Reads the same two blocks: hit points at 0-19, stun levels at 20-39.
                hit_points[role] = BitConverter.Int32BitsToSingle(CopyIntFromByteArray(buffer, role * 4));
                stun_level[role] = BitConverter.Int32BitsToSingle(CopyIntFromByteArray(buffer, 20 + role * 4));
            }
        }
    }

    /**
     * The end of the game: reason, elapsed time.
     */
    public class GameOverPacket : AwayTeamPacket {
        private int reason;
        private int elapsed_time;

        public GameOverPacket(int type, int origin, int payload_length) : base(type, origin, payload_length) {
        }

        /// <summary>
        /// The payload is two 4-byte ints: reason at offset 0 and elapsed time at offset 4.
        /// </summary>
        public GameOverPacket(int reason, int elapsed_time) : base(GAME_OVER_PACKET, ORIGIN_SERVER, 8) {
            this.reason = reason;
            this.elapsed_time = elapsed_time;
        }

        public int GetReason() {
            return reason;
        }

        public int GetElapsedTime() {
            return elapsed_time;
        }

        public override byte[] ToByteArray() {
            byte[] buffer = GetPacketBuffer(GetPayloadLength());
            // Both values are written as given, with no range check.
            CopyIntToByteArray(reason, buffer, HEADER_LENGTH);
            CopyIntToByteArray(elapsed_time, buffer, HEADER_LENGTH + 4);
            return buffer;
        }

        public override void ParsePayload(byte[] buffer) {
            reason = CopyIntFromByteArray(buffer, 0);
            elapsed_time = CopyIntFromByteArray(buffer, 4);
        }
    }

    /**
     * The scenario and score basics: category, scenario, movement, ship race, enemies, allies, elapsed time.
     */
    public class ScenarioPacket : AwayTeamPacket {
        private int category;
        private int scenario;
        private int movement;
        private int ship_race;
        private int num_enemies;
        private int num_allies;
        private int elapsed_time;

        public ScenarioPacket(int type, int origin, int payload_length) : base(type, origin, payload_length) {
        }

        /// <summary>
        /// Takes four values from the scenario and three from the score. The payload is 7 ints, 7 ×
        /// 4 = 28 bytes.
        /// </summary>
        public ScenarioPacket(AwayTeamScenario scenario, AwayTeamScore score) : base(SCENARIO_PACKET, ORIGIN_SERVER, 28) {
            category = scenario.GetCategory();
            this.scenario = scenario.GetScenario();
            movement = scenario.GetMovement();
            ship_race = scenario.GetShipRace();
            num_enemies = score.GetEnemies();
            num_allies = score.GetAllies();
            elapsed_time = score.GetElapsedTime();
        }

        public int GetCategory() {
            return category;
        }

        public int GetScenario() {
            return scenario;
        }

        public int GetMovement() {
            return movement;
        }

        public int GetShipRace() {
            return ship_race;
        }

        public int GetNumEnemies() {
            return num_enemies;
        }

        public int GetNumAllies() {
            return num_allies;
        }

        public int GetElapsedTime() {
            return elapsed_time;
        }

        /// <summary>
        /// Field order on the wire: category, scenario, movement, ship race, enemies, allies,
        /// elapsed time, at offsets 0-24 in steps of 4.
        /// </summary>
        public override byte[] ToByteArray() {
            byte[] buffer = GetPacketBuffer(GetPayloadLength());
            CopyIntToByteArray(category, buffer, HEADER_LENGTH);
            CopyIntToByteArray(scenario, buffer, HEADER_LENGTH + 4);
            CopyIntToByteArray(movement, buffer, HEADER_LENGTH + 8);
            CopyIntToByteArray(ship_race, buffer, HEADER_LENGTH + 12);
            CopyIntToByteArray(num_enemies, buffer, HEADER_LENGTH + 16);
            CopyIntToByteArray(num_allies, buffer, HEADER_LENGTH + 20);
            CopyIntToByteArray(elapsed_time, buffer, HEADER_LENGTH + 24);
            return buffer;
        }

        /// <summary>
        /// Must read in the same order ToByteArray writes; swapping two lines would silently
        /// exchange their values.
        /// </summary>
        public override void ParsePayload(byte[] buffer) {
            category = CopyIntFromByteArray(buffer, 0);
            scenario = CopyIntFromByteArray(buffer, 4);
            movement = CopyIntFromByteArray(buffer, 8);
            ship_race = CopyIntFromByteArray(buffer, 12);
            num_enemies = CopyIntFromByteArray(buffer, 16);
            num_allies = CopyIntFromByteArray(buffer, 20);
            elapsed_time = CopyIntFromByteArray(buffer, 24);
        }
    }

    /**
     * A client asks for a role (-1 releases it): team, role.
     */
    public class SetRolePacket : AwayTeamPacket {
        private int team;
        private int role;

        public SetRolePacket(int type, int origin, int payload_length) : base(type, origin, payload_length) {
        }

        /// <summary>
        /// The payload is 8 bytes: team at 0, role at 4.
        /// </summary>
        public SetRolePacket(int team, int role) : base(SET_ROLE_PACKET, ORIGIN_CLIENT, 8) {
            this.team = team;
            this.role = role;
        }

        public int GetRole() {
            return role;
        }

        /// <summary>
        /// A role of -1 goes out as -1, since ints are written as given.
        /// </summary>
        public override byte[] ToByteArray() {
            byte[] buffer = GetPacketBuffer(GetPayloadLength());
            CopyIntToByteArray(team, buffer, HEADER_LENGTH);
            CopyIntToByteArray(role, buffer, HEADER_LENGTH + 4);
            return buffer;
        }

        public override void ParsePayload(byte[] buffer) {
            team = CopyIntFromByteArray(buffer, 0);
            role = CopyIntFromByteArray(buffer, 4);
        }
    }

    /**
     * A client is ready to play its role: team, role.
     */
    public class ReadyPacket : AwayTeamPacket {
        private int team;
        private int role;

        public ReadyPacket(int type, int origin, int payload_length) : base(type, origin, payload_length) {
        }

        /// <summary>
        /// Has the same 8-byte team/role layout as SetRolePacket but a different type, so the
        /// header decides how it is read.
        /// </summary>
        public ReadyPacket(int team, int role) : base(READY_PACKET, ORIGIN_CLIENT, 8) {
            this.team = team;
            this.role = role;
        }

        /// <summary>
        /// Has no getters, so only ToByteArray and ParsePayload touch the fields.
        /// </summary>
        public override byte[] ToByteArray() {
            byte[] buffer = GetPacketBuffer(GetPayloadLength());
            CopyIntToByteArray(team, buffer, HEADER_LENGTH);
            CopyIntToByteArray(role, buffer, HEADER_LENGTH + 4);
            return buffer;
        }

        public override void ParsePayload(byte[] buffer) {
            team = CopyIntFromByteArray(buffer, 0);
            role = CopyIntFromByteArray(buffer, 4);
        }
    }

    /**
     * A role selects or deselects an object: object index, selected (0/1), role selection bit.
     */
    public class ObjectSelectedPacket : AwayTeamPacket {
        private int object_index;
        private bool selected;
        /// <summary>
        /// Sent as the enum's int value.
        /// </summary>
        private RoleSelection.Select role;

        public ObjectSelectedPacket(int type, int origin, int payload_length) : base(type, origin, payload_length) {
        }

        public ObjectSelectedPacket(AwayTeamObject obj, bool selected, RoleSelection.Select role)
                : base(OBJECT_SELECTED_PACKET, ORIGIN_CLIENT, 12) {
            // Only the object's index goes on the wire, so the receiver must find the object by
            // that index.
            object_index = obj.Index;
            this.selected = selected;
            this.role = role;
        }

        public int GetObjectIndex() {
            return object_index;
        }

        public RoleSelection.Select GetRole() {
            return role;
        }

        public bool IsSelected() {
            return selected;
        }

        public override byte[] ToByteArray() {
            byte[] buffer = GetPacketBuffer(GetPayloadLength());
            CopyIntToByteArray(object_index, buffer, HEADER_LENGTH);
            CopyIntToByteArray(selected ? 1 : 0, buffer, HEADER_LENGTH + 4);
            // Casts the enum to int; ParsePayload casts it back.
            CopyIntToByteArray((int)role, buffer, HEADER_LENGTH + 8);
            return buffer;
        }

        public override void ParsePayload(byte[] buffer) {
            object_index = CopyIntFromByteArray(buffer, 0);
            selected = CopyIntFromByteArray(buffer, 4) == 1;
            // An enum cast accepts any int, so values not named in RoleSelection.Select still come
            // through unchanged.
            role = (RoleSelection.Select)CopyIntFromByteArray(buffer, 8);
        }
    }

    /**
     * A blaster shot at an object: damage, object index, setting.
     */
    public class BlasterFiredPacket : AwayTeamPacket {
        private float damage;
        private int object_index;
        private int setting;

        public BlasterFiredPacket(int type, int origin, int payload_length) : base(type, origin, payload_length) {
        }

        /// <summary>
        /// The payload is 12 bytes: damage float at 0, object index at 4, setting at 8.
        /// </summary>
        public BlasterFiredPacket(float damage, AwayTeamObject obj, int setting)
                : base(BLASTER_FIRED_PACKET, ORIGIN_CLIENT, 12) {
            this.damage = damage;
            object_index = obj.Index;
            this.setting = setting;
        }

        public float GetDamage() {
            return damage;
        }

        public int GetObjectIndex() {
            return object_index;
        }

        public int GetSetting() {
            return setting;
        }

        public override byte[] ToByteArray() {
            byte[] buffer = GetPacketBuffer(GetPayloadLength());
            // The damage float goes through its bit pattern, so fractional values like 2.5 arrive
            // exactly.
            CopyIntToByteArray(BitConverter.SingleToInt32Bits(damage), buffer, HEADER_LENGTH);
            CopyIntToByteArray(object_index, buffer, HEADER_LENGTH + 4);
            CopyIntToByteArray(setting, buffer, HEADER_LENGTH + 8);
            return buffer;
        }

        public override void ParsePayload(byte[] buffer) {
            // Decodes the float the same way it was encoded.
            damage = BitConverter.Int32BitsToSingle(CopyIntFromByteArray(buffer, 0));
            object_index = CopyIntFromByteArray(buffer, 4);
            setting = CopyIntFromByteArray(buffer, 8);
        }
    }

    /**
     * A power cell command for a role: command, role.
     */
    public class PowerCellPacket : AwayTeamPacket {
        private int command;
        private int role;

        public PowerCellPacket(int type, int origin, int payload_length) : base(type, origin, payload_length) {
        }

        /// <summary>
        /// The payload is 8 bytes: command at 0, role at 4.
        /// </summary>
        public PowerCellPacket(int command, int role) : base(POWER_CELL_PACKET, ORIGIN_CLIENT, 8) {
            this.command = command;
            this.role = role;
        }

        public int GetCommand() {
            return command;
        }

        public int GetRole() {
            return role;
        }

        public override byte[] ToByteArray() {
            byte[] buffer = GetPacketBuffer(GetPayloadLength());
            // The command is written first, before the role.
            CopyIntToByteArray(command, buffer, HEADER_LENGTH);
            CopyIntToByteArray(role, buffer, HEADER_LENGTH + 4);
            return buffer;
        }

        public override void ParsePayload(byte[] buffer) {
            command = CopyIntFromByteArray(buffer, 0);
            role = CopyIntFromByteArray(buffer, 4);
        }
    }

    /**
     * A player's grenade explodes: grenade type, target x, target y, distance.
     */
    public class GrenadeExplodesPacket : AwayTeamPacket {
        private int grenade_type;
        private float target_x;
        private float target_y;
        private float dist;

        public GrenadeExplodesPacket(int type, int origin, int payload_length) : base(type, origin, payload_length) {
        }

        public GrenadeExplodesPacket(int type, float x, float y, float dist)
                : base(GRENADE_EXPLODES_PACKET, ORIGIN_CLIENT, 16) {
            // The constructor's type argument is the grenade type; the packet type comes from
            // GRENADE_EXPLODES_PACKET.
            grenade_type = type;
            target_x = x;
            target_y = y;
            this.dist = dist;
        }

        public int GetGrenadeType() {
            return grenade_type;
        }

        public float GetTargetX() {
            return target_x;
        }

        public float GetTargetY() {
            return target_y;
        }

        public float GetDist() {
            return dist;
        }

        public override byte[] ToByteArray() {
            byte[] buffer = GetPacketBuffer(GetPayloadLength());
            CopyIntToByteArray(grenade_type, buffer, HEADER_LENGTH);
            // Three floats follow the type int: x at 4, y at 8, distance at 12, which gives the
            // 16-byte payload.
            CopyIntToByteArray(BitConverter.SingleToInt32Bits(target_x), buffer, HEADER_LENGTH + 4);
            CopyIntToByteArray(BitConverter.SingleToInt32Bits(target_y), buffer, HEADER_LENGTH + 8);
            CopyIntToByteArray(BitConverter.SingleToInt32Bits(dist), buffer, HEADER_LENGTH + 12);
            return buffer;
        }

        public override void ParsePayload(byte[] buffer) {
            grenade_type = CopyIntFromByteArray(buffer, 0);
            // Reads the same offsets back as floats from their bit patterns.
            target_x = BitConverter.Int32BitsToSingle(CopyIntFromByteArray(buffer, 4));
            target_y = BitConverter.Int32BitsToSingle(CopyIntFromByteArray(buffer, 8));
            dist = BitConverter.Int32BitsToSingle(CopyIntFromByteArray(buffer, 12));
        }
    }

    /**
     * One score value: category, number.
     */
    public class UpdateScorePacket : AwayTeamPacket {
        private int category;
        private int number;

        public UpdateScorePacket(int type, int origin, int payload_length) : base(type, origin, payload_length) {
        }

        /// <summary>
        /// The payload is 8 bytes: category at 0, number at 4.
        /// </summary>
        public UpdateScorePacket(int category, int number) : base(UPDATE_SCORE_PACKET, ORIGIN_CLIENT, 8) {
            this.category = category;
            this.number = number;
        }

        public int GetCategory() {
            return category;
        }

        public int GetNumber() {
            return number;
        }

        public override byte[] ToByteArray() {
            byte[] buffer = GetPacketBuffer(GetPayloadLength());
            // Only the number is sent for the category, not any total.
            CopyIntToByteArray(category, buffer, HEADER_LENGTH);
            CopyIntToByteArray(number, buffer, HEADER_LENGTH + 4);
            return buffer;
        }

        public override void ParsePayload(byte[] buffer) {
            category = CopyIntFromByteArray(buffer, 0);
            number = CopyIntFromByteArray(buffer, 4);
        }
    }

    /**
     * A hypo or medikit used on a role or an ally: hypo type, role, ally index (-1 for none).
     */
    public class MedikitUsedPacket : AwayTeamPacket {
        private int hypo_type;
        private int role;
        private int object_index;

        public MedikitUsedPacket(int type, int origin, int payload_length) : base(type, origin, payload_length) {
        }

        public MedikitUsedPacket(int hypo_type, int role, EnemyObject enemy)
                : base(MEDIKIT_USED_PACKET, ORIGIN_CLIENT, 12) {
            this.hypo_type = hypo_type;
            this.role = role;
            // A null object becomes -1, which the receiver can test before looking up an object.
            object_index = enemy == null ? -1 : enemy.Index;
        }

        public int GetHypoType() {
            return hypo_type;
        }

        public int GetRole() {
            return role;
        }

        public int GetObjectIndex() {
            return object_index;
        }

        /// <summary>
        /// The payload is 12 bytes: hypo type at 0, role at 4, object index at 8.
        /// </summary>
        public override byte[] ToByteArray() {
            byte[] buffer = GetPacketBuffer(GetPayloadLength());
            CopyIntToByteArray(hypo_type, buffer, HEADER_LENGTH);
            CopyIntToByteArray(role, buffer, HEADER_LENGTH + 4);
            CopyIntToByteArray(object_index, buffer, HEADER_LENGTH + 8);
            return buffer;
        }

        public override void ParsePayload(byte[] buffer) {
            hypo_type = CopyIntFromByteArray(buffer, 0);
            role = CopyIntFromByteArray(buffer, 4);
            object_index = CopyIntFromByteArray(buffer, 8);
        }
    }

    /**
     * An object was scanned: object index.
     */
    public class ObjectScannedPacket : AwayTeamPacket {
        private int object_index;

        public ObjectScannedPacket(int type, int origin, int payload_length) : base(type, origin, payload_length) {
        }

        /// <summary>
        /// The payload is a single 4-byte int holding the object's index.
        /// </summary>
        public ObjectScannedPacket(AwayTeamObject obj) : base(OBJECT_SCANNED_PACKET, ORIGIN_CLIENT, 4) {
            object_index = obj.Index;
        }

        public int GetObjectIndex() {
            return object_index;
        }

        public override byte[] ToByteArray() {
            byte[] buffer = GetPacketBuffer(GetPayloadLength());
            // Only the index goes on the wire; the object itself is never serialized.
            CopyIntToByteArray(object_index, buffer, HEADER_LENGTH);
            return buffer;
        }

        public override void ParsePayload(byte[] buffer) {
            object_index = CopyIntFromByteArray(buffer, 0);
        }
    }

    /**
     * A console was switched on or off: object index, active (0/1).
     */
    public class ObjectActivePacket : AwayTeamPacket {
        private int object_index;
        private bool active;

        public ObjectActivePacket(int type, int origin, int payload_length) : base(type, origin, payload_length) {
        }

        /// <summary>
        /// The payload is 8 bytes: object index at 0, active flag at 4.
        /// </summary>
        public ObjectActivePacket(AwayTeamObject obj, bool active) : base(OBJECT_ACTIVE_PACKET, ORIGIN_CLIENT, 8) {
            object_index = obj.Index;
            this.active = active;
        }

        public int GetObjectIndex() {
            return object_index;
        }

        public bool IsActive() {
            return active;
        }

        public override byte[] ToByteArray() {
            byte[] buffer = GetPacketBuffer(GetPayloadLength());
            CopyIntToByteArray(object_index, buffer, HEADER_LENGTH);
            // Writes 1 for active and 0 otherwise; when read back, only 1 means active.
            CopyIntToByteArray(active ? 1 : 0, buffer, HEADER_LENGTH + 4);
            return buffer;
        }

        public override void ParsePayload(byte[] buffer) {
            object_index = CopyIntFromByteArray(buffer, 0);
            // Any value other than 1 reads as inactive.
            active = CopyIntFromByteArray(buffer, 4) == 1;
        }
    }

    /**
     * A comms message: comms type, state (or direct order), target index, destination index (-1 for none).
     */
    public class CommsMessagePacket : AwayTeamPacket {
        private int comms_type;
        private int state;
        /// <summary>
        /// Both indexes default to -1 so that constructors that don't set them still send "none".
        /// State keeps its default of 0 unless a constructor sets it.
        /// </summary>
        private int target_index = -1;
        private int destination_index = -1;

        public CommsMessagePacket(int type, int origin, int payload_length) : base(type, origin, payload_length) {
        }

        /// <summary>
        /// This form sets only the type and state, leaving both indexes at -1.
        /// </summary>
        public CommsMessagePacket(int type, int state) : base(COMMS_MESSAGE_PACKET, ORIGIN_CLIENT, 16) {
            comms_type = type;
            this.state = state;
        }

        public CommsMessagePacket(int type, EnemyObject target, AwayTeamObject destination)
                : base(COMMS_MESSAGE_PACKET, ORIGIN_CLIENT, 16) {
            comms_type = type;
            // This form leaves state at 0. A null target or destination becomes -1.
            target_index = target == null ? -1 : target.Index;
            destination_index = destination == null ? -1 : destination.Index;
        }

        public CommsMessagePacket(int type, EnemyObject target, int direct_order)
                : base(COMMS_MESSAGE_PACKET, ORIGIN_CLIENT, 16) {
            comms_type = type;
            // The direct order shares the state slot, so the receiver must use the comms type to
            // tell it apart from a state. The destination stays -1.
            state = direct_order;
            target_index = target == null ? -1 : target.Index;
        }

        public int GetCommsType() {
            return comms_type;
        }

        public int GetState() {
            return state;
        }

        public int GetTargetIndex() {
            return target_index;
        }

        public int GetDestinationIndex() {
            return destination_index;
        }

        /// <summary>
        /// All three constructors produce the same 16-byte layout: type, state, target and
        /// destination at offsets 0, 4, 8 and 12.
        /// </summary>
        public override byte[] ToByteArray() {
            byte[] buffer = GetPacketBuffer(GetPayloadLength());
            CopyIntToByteArray(comms_type, buffer, HEADER_LENGTH);
            CopyIntToByteArray(state, buffer, HEADER_LENGTH + 4);
            CopyIntToByteArray(target_index, buffer, HEADER_LENGTH + 8);
            CopyIntToByteArray(destination_index, buffer, HEADER_LENGTH + 12);
            return buffer;
        }

        /// <summary>
        /// Reads all four ints, so the -1 defaults are replaced by whatever the sender wrote.
        /// </summary>
        public override void ParsePayload(byte[] buffer) {
            comms_type = CopyIntFromByteArray(buffer, 0);
            state = CopyIntFromByteArray(buffer, 4);
            target_index = CopyIntFromByteArray(buffer, 8);
            destination_index = CopyIntFromByteArray(buffer, 12);
        }
    }

    /**
     * An object was analyzed: object index, hit points, instruction length (0 for none), instruction bytes.
     */
    public class ObjectAnalyzedPacket : AwayTeamPacket {
        private int object_index;
        private float hit_points;
        private byte[] instruction;

        public ObjectAnalyzedPacket(int type, int origin, int payload_length) : base(type, origin, payload_length) {
        }

        public ObjectAnalyzedPacket(AwayTeamObject obj, float hit_points, Instruction instr)
                : base(OBJECT_ANALYZED_PACKET, ORIGIN_CLIENT, 12 + (instr == null ? 0 : instr.GetByteArray().Length)) {
            // The payload is 12 + the instruction's byte count, or 12 alone when instr is null.
            object_index = obj.Index;
            this.hit_points = hit_points;
            // Stays null when instr is null, which tells ToByteArray to skip the length slot and
            // the bytes.
            instruction = instr?.GetByteArray();
        }

        public int GetObjectIndex() {
            return object_index;
        }

        public float GetHitPoints() {
            return hit_points;
        }

        /**
         * Returns the instruction's bytes, or null when there was no instruction.
         */
        public byte[] GetInstructionArray() {
            return instruction;
        }

        /// <summary>
        /// Layout: object index at 0, hit points float at 4, instruction length at 8, instruction
        /// bytes from 12.
        /// </summary>
        public override byte[] ToByteArray() {
            byte[] buffer = GetPacketBuffer(GetPayloadLength());
            CopyIntToByteArray(object_index, buffer, HEADER_LENGTH);
            CopyIntToByteArray(BitConverter.SingleToInt32Bits(hit_points), buffer, HEADER_LENGTH + 4);
            // The length and bytes are written only when there is an instruction; with none, the
            // payload ends after the length slot.
            if (instruction != null) {
                CopyIntToByteArray(instruction.Length, buffer, HEADER_LENGTH + 8);
                Array.Copy(instruction, 0, buffer, HEADER_LENGTH + 12, instruction.Length);
            }
            return buffer;
        }

        /// <summary>
        /// Reads the index and hit points first, then the instruction length, which decides whether
        /// any bytes follow.
        /// </summary>
        public override void ParsePayload(byte[] buffer) {
            object_index = CopyIntFromByteArray(buffer, 0);
            hit_points = BitConverter.Int32BitsToSingle(CopyIntFromByteArray(buffer, 4));
            // The instruction length is read from the payload itself, not worked out from the
            // header's payload length.
            int length = CopyIntFromByteArray(buffer, 8);
            // Clears any earlier instruction so that a zero length leaves null, matching
            // GetInstructionArray's contract.
            instruction = null;
            // A length of 0 or less leaves instruction null. A length of 5 copies payload bytes
            // 12-16.
            if (length > 0) {
                instruction = new byte[length];
                Array.Copy(buffer, 12, instruction, 0, length);
            }
        }
    }

    /**
     * Repair progress on an object: object index, current instruction (-1 when the repair is complete).
     */
    public class ObjectRepairedPacket : AwayTeamPacket {
        private int object_index;
        private int current_instruction;

        public ObjectRepairedPacket(int type, int origin, int payload_length) : base(type, origin, payload_length) {
        }

        public ObjectRepairedPacket(AwayTeamObject obj, int current_instruction)
                : base(OBJECT_REPAIRED_PACKET, ORIGIN_CLIENT, 8) {
            // The payload is 8 bytes: object index at 0, current instruction at 4.
            object_index = obj.Index;
            this.current_instruction = current_instruction;
        }

        public int GetObjectIndex() {
            return object_index;
        }

        public int GetCurrentInstruction() {
            return current_instruction;
        }

        /// <summary>
        /// The current instruction goes out as a plain int, so -1 is written unchanged.
        /// </summary>
        public override byte[] ToByteArray() {
            byte[] buffer = GetPacketBuffer(GetPayloadLength());
            CopyIntToByteArray(object_index, buffer, HEADER_LENGTH);
            CopyIntToByteArray(current_instruction, buffer, HEADER_LENGTH + 4);
            return buffer;
        }

        /// <summary>
        /// Reads both ints back in the order ToByteArray wrote them.
        /// </summary>
        public override void ParsePayload(byte[] buffer) {
            object_index = CopyIntFromByteArray(buffer, 0);
            current_instruction = CopyIntFromByteArray(buffer, 4);
        }
    }
}
