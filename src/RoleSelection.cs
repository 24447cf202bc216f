/*
 * Stores which roles are chosen as one integer bit mask, with each role in Select holding its own
 * bit, so several roles can be selected at once.
 */
namespace ArtemisAway
{
	public class RoleSelection {

		private int bits;

		public enum Select : int {
			NONE = 0,
			LEADER = 1,
			SCOUT = 2,
			MARINE = 4,
			DOCTOR = 8,
			TECHNICIAN = 16
		}
     
		public RoleSelection() {
		    
		    bits = 0;
		}

		internal RoleSelection(int bits) {
       
		    this.bits = bits;
		}

		public bool IsSelected() {
		    
		    return bits != 0;
		}

		public bool IsSelected(Select role) {
		    
		    // Every bit of role must be set: with bits 6 (SCOUT and MARINE), MARINE gives 6 & 4 =
		    // 4 and returns true, and NONE always returns true.
		    return (bits & (int) role) == (int) role;
		}

		internal int GetSelectionBits() {
		    
		    return bits;
		}

		public void SetSelected(bool selected, Select role) {
		    
		    if (selected) {
		        bits |= (int) role;
		    } else {
		        bits &= ~(int) role;
		    }
		}

		internal void SetSelectionBits(int selection) {
		    
		    this.bits = selection;
		}
	}
}
