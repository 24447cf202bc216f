/*
 * Builds beacon objects on top of CoverObject, either from a subtype, minimum distance and
 * shipboard flag, or from angle, distance, stats, resistance and selection; Create picks the
 * subtype at random.
 */
using System;

namespace ArtemisAway {
    public class BeaconObject : CoverObject {

        public BeaconObject(int subtype, float minDist, bool shipboard)
        : base(subtype, minDist, shipboard) {
        }

        public BeaconObject(float angle, float dist, byte[] stats, byte[] resistance, int selection)
        : base(angle, dist, stats, resistance, selection) {
        }

        public override int GetPacketType() {
            return 1;
        }

        public static BeaconObject Create(bool shipboard) {
            bool hazard = shipboard;

            // When AwayTeamGame.Random() returns below 0.2 the choice flips, so a shipboard beacon
            // is usually EQUIPMENT and an off-ship one usually FOLIAGE, both with a minimum
            // distance of 3.
            if (AwayTeamGame.Random() < 0.2)
            {
                hazard = !hazard;
            }

            if (hazard)
            {
                return new BeaconObject(EQUIPMENT, 3f, shipboard);
            }

            return new BeaconObject(FOLIAGE, 3f, shipboard); 
        }
    }
}
