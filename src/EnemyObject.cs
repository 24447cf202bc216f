/*
 * Models an enemy, ally or native lifeform in the away-team game. It picks a race and side at
 * construction, either at random, from explicit arguments or from stat bytes, and derives
 * behaviour flags from that side and race. Move drives each tick, following comms orders first and
 * otherwise heading for cover. Side, stun level and flags are packed into stat bytes and selection
 * bits and read back through GetStats/SetStats and GetSelectionBits/SetSelectionBits. Drawing
 * methods render a map marker, bars, intel text and a portrait composited once from a race sprite
 * sheet. The static string arrays are loaded lazily by GetLeftText and GetRightText, so those must
 * run before DrawHealthIndicator and DrawIntelPane use them.
 */
namespace ArtemisAway
{
	using Android.Content;
	using Android.Graphics;
	using System;
	using System.Collections.Generic;
#pragma warning disable RECS0165 // Asynchronous methods should return a Task instead of void

	public class EnemyObject : AwayTeamObject
	{
		/// <summary>
		/// Race codes index the race string arrays and select the portrait layout. TERRAN and XIMNI
		/// only arise through the explicit-subtype constructor or stat bytes, because the random
		/// constructor turns draws below KRALIEN into KRALIEN.
		/// </summary>
		public const int TERRAN = 0;
		public const int XIMNI = 1;
		public const int KRALIEN = 2;
		public const int ARVONIAN = 3;
		public const int TORGOTH = 4;
		public const int SKARAAN = 5;
		/// <summary>
		/// MAX_TYPE counts the races and is also the offset to the native entries in the race and
		/// description arrays.
		/// </summary>
		public const int MAX_TYPE = 6;
		/// <summary>
		/// Side codes below NATIVE_SIDE are off-world factions, while NATIVE_SIDE and HOSTILE_SIDE
		/// are peaceful and angered natives. SetHostile relies on this ordering.
		/// </summary>
		public const int PLAYER_SIDE = 0;
		public const int ENEMY_SIDE = 1;
		public const int SURRENDERED = 2;
		public const int NATIVE_SIDE = 3;
		public const int HOSTILE_SIDE = 4;
		/// <summary>
		/// Extra bits that GetSelectionBits ORs into the selection value; SetSelectionBits and the
		/// stat constructor strip the melee and heal bits again.
		/// </summary>
		private const int COVER_FLAG = 32;
		private const int MELEE_FLAG = 64;
		private const int HEAL_FLAG = 128;
		/// <summary>
		/// Shared strings loaded lazily. label holds the first letter of each action label and
		/// enemy_race_array the race names, both filled by GetLeftText. intel_array and
		/// enemy_descrip_array are filled by GetRightText.
		/// </summary>
		private static string[] label;
		private static string[] intel_array;
		private static string[] enemy_race_array;
		private static string[] enemy_descrip_array;
		/// <summary>
		/// Composited on the first DrawRightText after identification and reused on every later
		/// call.
		/// </summary>
		protected Bitmap b_portrait;
		/// <summary>
		/// Scratch rectangles shared by the portrait helpers. After the portrait is built, destRect
		/// holds its on-screen placement.
		/// </summary>
		private Rect srcRect;
		private RectF destRect;
		private int side;
		/// <summary>
		/// Starts at 100 and is lowered by stuns. SetStunLevel floors it at -100, and the stun bar
		/// is drawn only while it is positive.
		/// </summary>
		private float stun_level;
		/// <summary>
		/// Static, so one flag serves every enemy. SetHostile sets it when any native turns
		/// hostile, and every constructor clears it.
		/// </summary>
		private static bool native_shot;
		/// <summary>
		/// Its meaning depends on race and side: a melee charger for hostile non-Skaraans, a
		/// suicide bomber for Kraliens, an EMP grenade for non-native Skaraans, and forming up
		/// while the object is not hostile.
		/// </summary>
		private bool enter_melee_range;
		private readonly bool healer;
		private bool blood_drawn;
		private bool plague_cured;
		/// <summary>
		/// Half of the starting hit points. The shield bar scales by it, and IsReadyToSurrender
		/// treats twice this value as unhurt.
		/// </summary>
		private readonly float half_max_hp = 50f;
		/// <summary>
		/// following_orders marks an active comms order whose code is held in comms_order; an order
		/// of -1 ends it.
		/// </summary>
		private bool following_orders;
		private int comms_order;
		/// <summary>
		/// Tick timestamps in milliseconds, where -1 means the action has never happened.
		/// </summary>
		private long last_shot_fired = -1;
		private long last_grenade_thrown = -1;
		private long last_surrender_request = -1;
		private long fire_rate = AwayTeamGame.FIRE_RATE;
		/// <summary>
		/// For taunt_time and bluff_time, -1 means never, 0 means Move has let the order run out,
		/// and any other value is when it was issued.
		/// </summary>
		private long taunt_time = -1;
		private long bluff_time = -1;
		/// <summary>
		/// Holds the cover being moved to or claimed, or the target of an active comms order.
		/// Several paths clear it.
		/// </summary>
		private AwayTeamObject path_cover;
		/// <summary>
		/// Ally target set by SetAllyTarget. GetLastTarget drops it once the target is destroyed,
		/// has surrendered or is farther than 10.
		/// </summary>
		private EnemyObject last_target;

		/// <summary>
		/// With exclude above zero, the race is drawn from KRALIEN upward, skipping the excluded
		/// race and TORGOTH unless it is allowed. For example, with include_torgoth false and
		/// exclude ARVONIAN the draw is 2 or 3: 2 stays KRALIEN, while 3 is bumped past ARVONIAN to
		/// 4 and then past TORGOTH to SKARAAN. Without exclude, a draw of 0 to 5 folds 0, 1 and a
		/// disallowed TORGOTH into KRALIEN, which makes KRALIEN the most likely race.
		/// </summary>
		public EnemyObject(float minDist, bool include_torgoth, int exclude)
			: base(minDist, AwayTeamGame.MAX_DIST)
		{
			if (exclude > 0)
			{
				subtype = (int) (AwayTeamGame.Random() * (include_torgoth ? 3 : 2)) + 2;
				if (subtype >= exclude)
					subtype++;
				if (!include_torgoth && subtype >= TORGOTH)
					subtype++;
				side = ENEMY_SIDE;
			}
			else
			{
				subtype = (int) (AwayTeamGame.Random() * MAX_TYPE);
				if (subtype < KRALIEN)
					subtype = KRALIEN;
				if (subtype == TORGOTH && !include_torgoth)
					subtype = KRALIEN;
				side = ENEMY_SIDE;
			}
			// Arvonians and Torgoths get fixed hit points with a matching half_max_hp. The melee
			// flag is rolled for Kraliens and Skaraans and always set for Torgoths.
			stun_level = 100;
			switch (subtype)
			{
			case KRALIEN:
				if (AwayTeamGame.Random() < 0.25)
					enter_melee_range = true;
				break;
			case ARVONIAN:
				hit_points = 75;
				half_max_hp = 37.5f;
				break;
			case TORGOTH:
				hit_points = 125;
				half_max_hp = 62.5f;
				enter_melee_range = true;
				break;
			case SKARAAN:
				if (AwayTeamGame.Random() < 0.5)
					enter_melee_range = true;
				if (AwayTeamGame.Random() < 0.25)
					healer = true;
				break;
			}
			native_shot = false;
			blood_drawn = false;
			plague_cured = false;
		}

		/// <summary>
		/// Natives take NATIVE_SIDE; otherwise TERRAN and XIMNI join the player and the other races
		/// are enemies. Melee and healer traits are rolled only on ENEMY_SIDE, and the Skaraan odds
		/// are swapped relative to the random constructor.
		/// </summary>
		public EnemyObject(float minDist, int subtype, bool nativ)
			: base(minDist, AwayTeamGame.MAX_DIST)
		{
			this.subtype = subtype;
			if (nativ)
			{
				side = NATIVE_SIDE;
			}
			else
			{
				if (subtype >= KRALIEN)
					side = ENEMY_SIDE;
				else
					side = PLAYER_SIDE;
			}
			stun_level = 100;
			switch (subtype)
			{
			case KRALIEN:
				if (side == ENEMY_SIDE && AwayTeamGame.Random() < 0.25)
					enter_melee_range = true;
				break;
			case ARVONIAN:
				hit_points = 75;
				half_max_hp = 37.5f;
				break;
			case TORGOTH:
				hit_points = 125;
				half_max_hp = 62.5f;
				if (side == ENEMY_SIDE)
					enter_melee_range = true;
				break;
			case SKARAAN:
				if (side == ENEMY_SIDE && AwayTeamGame.Random() < 0.25)
					enter_melee_range = true;
				if (side == ENEMY_SIDE && AwayTeamGame.Random() < 0.5)
					healer = true;
				break;
			}
			native_shot = false;
			blood_drawn = false;
			plague_cured = false;
		}

		/// <summary>
		/// Rebuilds an object from stat and resistance bytes. Only half_max_hp is re-derived here
		/// from the race; hit_points is not set.
		/// </summary>
		public EnemyObject(float angle, float dist, byte[] stats, byte[] resistance, int selection)
			: base(angle, dist, stats, resistance, selection)
		{
			// Each flag is stripped before the selection reaches the base. SetSelectionBits
			// rebuilds enter_melee_range from the melee bit, so the second call still keeps melee.
			if ((selection & MELEE_FLAG) == MELEE_FLAG)
			{
				enter_melee_range = true;
				SetSelectionBits(selection);
			}
			if ((selection & HEAL_FLAG) == HEAL_FLAG)
			{
				healer = true;
				SetSelectionBits(selection & ~HEAL_FLAG);
			}
			switch (subtype)
			{
			case ARVONIAN:
				half_max_hp = 37.5f;
				break;
			case TORGOTH:
				half_max_hp = 62.5f;
				break;
			}
			native_shot = false;
			blood_drawn = false;
			plague_cured = false;
		}

		public override int GetPacketType()
		{
			return 2;
		}

		public int GetSide()
		{
			return side;
		}

		/// <summary>
		/// HOSTILE_SIDE counts as both hostile and native.
		/// </summary>
		public bool IsHostile()
		{
			switch (side)
			{
			case ENEMY_SIDE:
			case HOSTILE_SIDE:
				return true;
			}
			return false;
		}

		public bool IsSurrendered()
		{
			return side == SURRENDERED;
		}

		public bool IsNative()
		{
			switch (side)
			{
			case NATIVE_SIDE:
			case HOSTILE_SIDE:
				return true;
			}
			return false;
		}

		/// <summary>
		/// Skaraans never count as melee here even when enter_melee_range is set; for them the flag
		/// is read through IsEMPGrenade.
		/// </summary>
		public bool IsMelee()
		{
			if (IsHostile())
			{
				if (subtype == SKARAAN)
					return false;
				else
					return enter_melee_range;
			}
			return false;
		}

		public bool IsSuicideBomber()
		{
			return subtype == KRALIEN && enter_melee_range;
		}

		/// <summary>
		/// With the check on, only non-native Skaraans qualify. Without it, the raw melee flag is
		/// returned for any race.
		/// </summary>
		public bool IsEMPGrenade(bool check_for_skaraan)
		{
			if (check_for_skaraan)
			{
				if (subtype != SKARAAN || IsNative())
					return false;
			}
			return enter_melee_range;
		}

		public bool IsTeamHealer()
		{
			return healer;
		}

		public bool IsNativeShot()
		{
			return native_shot;
		}

		/// <summary>
		/// A non-hostile object with the melee flag is treated as forming up rather than charging.
		/// </summary>
		public bool IsFormingUp()
		{
			return !IsHostile() && enter_melee_range;
		}

		public override bool IsBiological()
		{
			return true;
		}

		public override bool IsElectronic()
		{
			return false;
		}

		public override bool IsScanComplete()
		{
			return scan_level > IDENTIFIED;
		}

		public float GetStunLevel()
		{
			return stun_level;
		}

		/// <summary>
		/// Packs the side into the high nibble of stats[1] and the stun level into stats[3];
		/// SetStats reads both back.
		/// </summary>
		internal override byte[] GetStats()
		{
			var stats = base.GetStats();
			stats[1] |= (byte) (side << 4);
			stats[3] = (byte) stun_level;
			return stats;
		}

		/// <summary>
		/// Checking readiness also consumes it: a true result stamps the time, so a second call
		/// within the interval returns false. fire_rate starts at AwayTeamGame.FIRE_RATE and
		/// doubles with each SlowFireRate.
		/// </summary>
		public bool IsReadyToFire()
		{
			if (last_shot_fired == -1 || Environment.TickCount - last_shot_fired > fire_rate)
			{
				last_shot_fired = Environment.TickCount;
				return true;
			}
			return false;
		}

		/// <summary>
		/// The same throttle as IsReadyToFire, using the fixed AwayTeamGame.THROW_RATE.
		/// </summary>
		public bool IsReadyToThrow()
		{
			if (last_grenade_thrown == -1 || Environment.TickCount - last_grenade_thrown > AwayTeamGame.THROW_RATE)
			{
				last_grenade_thrown = Environment.TickCount;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Refuses while unhurt, meaning hit points are still twice half_max_hp, a pair the
		/// constructors set together. Otherwise it allows one request per 10 seconds. The timestamp
		/// is shared with IsReadyToBargain, so a call to either delays the other.
		/// </summary>
		public bool IsReadyToSurrender()
		{
			if (hit_points == half_max_hp * 2)
				return false;
			if (last_surrender_request == -1 || Environment.TickCount - last_surrender_request > 10000)
			{
				last_surrender_request = Environment.TickCount;
				return true;
			}
			return false;
		}

		public bool IsReadyToBargain()
		{
			if (last_surrender_request == -1 || Environment.TickCount - last_surrender_request > 10000)
			{
				last_surrender_request = Environment.TickCount;
				return true;
			}
			return false;
		}

		/// <summary>
		/// mined_flash is reused as the time this object reached its cover, and is -1 when it is
		/// not in cover.
		/// </summary>
		public bool IsBehindCover()
		{
			return mined_flash != -1;
		}

		public override bool IsMined()
		{
			return false;
		}

		/// <summary>
		/// Any active order counts as taunted or bluffed. Once Move lets a taunt run out,
		/// taunt_time is 0 rather than -1, so this still returns true.
		/// </summary>
		public bool HasBeenTaunted()
		{
			if (following_orders)
				return true;
			return taunt_time != -1;
		}

		public bool HasBeenBluffed()
		{
			if (following_orders)
				return true;
			return bluff_time != -1;
		}

		public bool IsFollowingOrders()
		{
			return following_orders;
		}

		public int GetLastOrder()
		{
			return comms_order;
		}

		/// <summary>
		/// If path_cover is an EnemyObject that is alive, not surrendered and within 10, it is
		/// returned; if it fails a test it is cleared. Then last_target is kept only if it passes
		/// the same three tests, so the result may be null.
		/// </summary>
		public EnemyObject GetLastTarget()
		{
			if (path_cover is EnemyObject enemy)
			{
				if (!path_cover.IsDestroyed() && !enemy.IsSurrendered() &&
					GetDistanceTo(path_cover) <= 10)
				{
					return enemy;
				}
				path_cover = null;
			}
			if (last_target != null)
			{
				if (last_target.IsDestroyed() || last_target.IsSurrendered() ||
					GetDistanceTo(last_target) > 10)
				{
					last_target = null;
				}
			}
			return last_target;
		}

		/// <summary>
		/// Adds cover, melee and healer bits on top of the base selection value. MELEE_FLAG follows
		/// IsMelee, so it is never sent for Skaraans or non-hostiles.
		/// </summary>
		internal override int GetSelectionBits()
		{
			var selection = base.GetSelectionBits();
			if (IsBehindCover())
				selection |= COVER_FLAG;
			if (IsMelee())
				selection |= MELEE_FLAG;
			if (IsTeamHealer())
				selection |= HEAL_FLAG;
			return selection;
		}

		/// <summary>
		/// Scales base damage up with the setting; for example, 20 at setting 5 becomes 30. Setting
		/// 0 and unknown settings leave it unchanged.
		/// </summary>
		public override float GetHPDamage(int setting)
		{
			var damage = base.GetHPDamage(setting);
			switch (setting)
			{
			case 1:
				return damage * 0.5f;
			case 2:
				return damage * 0.75f;
			case 3:
				return damage * 1.12f;
			case 4:
				return damage * 1.25f;
			case 5:
				return damage * 1.5f;
			default:
				return damage;
			}
		}

		/// <summary>
		/// Stun damage runs opposite to GetHPDamage. Starting from 28, setting 1 gives 42, setting
		/// 2 gives 35, setting 3 and unlisted values give 31.36, setting 4 gives 21 and setting 5
		/// gives 14. Setting 0 returns 28 before resistance is applied.
		/// </summary>
		public float GetStunDamage(int setting)
		{
			var damage = 28f;
			if (setting == 0)
				return damage;
			switch (setting)
			{
			case 1:
				damage *= 1.5f;
				break;
			case 2:
				damage *= 1.25f;
				break;
			default:
				damage *= 1.12f;
				break;
			case 4:
				damage *= 0.75f;
				break;
			case 5:
				damage *= 0.5f;
				break;
			}
			// The resistance for the setting, indexed from 0, multiplies the damage again. For
			// example, setting 1 against resistance 0 gives 42 × 2 = 84, while resistance 4 or
			// more cuts it to three quarters.
			switch (GetResistance(setting - 1))
			{
			case 0:
				return damage * 2.0f;
			case 1:
				return damage * 1.5f;
			case 2:
				return damage * 1.25f;
			case 3:
				return damage;
			default:
				return damage * 0.75f;
			}
		}

		public float GetPlayerDamage(float damage)
		{
			switch (subtype)
			{
			case TERRAN:
			case XIMNI:
			case SKARAAN:
				return damage * 1.5f;
			case ARVONIAN:
				return damage * 2.0f;
			default:
				return damage;
			}
		}

		public bool IsBloodDrawn()
		{
			return blood_drawn;
		}

		public bool IsPlagueCured()
		{
			return plague_cured;
		}

		/// <summary>
		/// For off-world sides, hostility toggles between ENEMY_SIDE and SURRENDERED, so a
		/// player-side object set non-hostile ends up surrendered. Natives toggle between
		/// HOSTILE_SIDE and NATIVE_SIDE. Turning a native hostile raises the shared native_shot
		/// flag and makes a Torgoth a melee charger.
		/// </summary>
		public void SetHostile(bool hostile)
		{
			if (side < NATIVE_SIDE)
			{
				if (hostile)
					side = ENEMY_SIDE;
				else
					side = SURRENDERED;
			}
			else
			{
				if (hostile)
				{
					side = HOSTILE_SIDE;
					native_shot = true;
					if (subtype == TORGOTH)
						enter_melee_range = true;
				}
				else
				{
					side = NATIVE_SIDE;
				}
			}
		}

		/// <summary>
		/// Only surrendered objects and peaceful natives react, becoming ENEMY_SIDE or HOSTILE_SIDE
		/// through SetHostile. Player-side and already hostile objects are left alone.
		/// </summary>
		public void SetAggroed()
		{
			if (side == SURRENDERED || side == NATIVE_SIDE)
				SetHostile(true);
		}

		public void SetAllyTarget(EnemyObject enemy)
		{
			last_target = enemy;
		}

		/// <summary>
		/// Only a lower bound is enforced, so values above 100 are kept.
		/// </summary>
		public void SetStunLevel(float level)
		{
			if (level < -100)
				level = -100;
			stun_level = level;
		}

		/// <summary>
		/// Drops any cover so the object leaves it, then issues an advance order. If the object is
		/// hostile, Move ends that order after AwayTeamGame.TAUNT_DELAY.
		/// </summary>
		public void SetTaunted()
		{
			taunt_time = Environment.TickCount;
			path_cover = null;
			mined_flash = -1;
			SetCommsOrder(LeaderView.HAIL_ALLY_ADVANCE);
		}

		/// <summary>
		/// Like SetTaunted, but issues a retreat order, which a hostile object drops after
		/// AwayTeamGame.TAUNT_DELAY.
		/// </summary>
		public void SetBluffed()
		{
			bluff_time = Environment.TickCount;
			path_cover = null;
			mined_flash = -1;
			SetCommsOrder(LeaderView.HAIL_ALLY_RETREAT);
		}

		/// <summary>
		/// An order of -1 only clears following_orders and leaves comms_order and path_cover as
		/// they were. Any other order clears path_cover, so SetCommsTarget must come after
		/// SetCommsOrder or the target is lost.
		/// </summary>
		public void SetCommsOrder(int order)
		{
			if (order == -1)
			{
				following_orders = false;
			}
			else
			{
				path_cover = null;
				following_orders = true;
				comms_order = order;
			}
		}

		public void SetCommsTarget(AwayTeamObject obj)
		{
			path_cover = obj;
		}

		public void SetBloodDrawn()
		{
			blood_drawn = true;
		}

		public void SetPlagueCured()
		{
			plague_cured = true;
		}

		/// <summary>
		/// After the base reads the stats, the side is taken from the high nibble of scan_level,
		/// where GetStats put it. The nibble is masked off only when the side is non-zero, because
		/// for side 0 it is already clear.
		/// </summary>
		internal override void SetStats(byte[] stats)
		{
			base.SetStats(stats);
			side = scan_level >> 4;
			if (side != 0)
				scan_level &= 0xf;
			this.stun_level = stats[3];
		}

		/// <summary>
		/// Rebuilds enter_melee_range from the melee bit and strips the melee and heal bits before
		/// passing the value on. healer is readonly, so only the constructor turns the heal bit
		/// into a flag.
		/// </summary>
		internal override void SetSelectionBits(int selection)
		{
			enter_melee_range = false;
			if ((selection & MELEE_FLAG) == MELEE_FLAG)
			{
				enter_melee_range = true;
				selection &= ~MELEE_FLAG;
			}
			if ((selection & HEAL_FLAG) == HEAL_FLAG)
			{
				selection &= ~HEAL_FLAG;
			}
			base.SetSelectionBits(selection);
		}

		/// <summary>
		/// Repeated calls compound: after three calls the interval is eight times the starting
		/// rate.
		/// </summary>
		public void SlowFireRate()
		{
			fire_rate *= 2;
		}

		/// <summary>
		/// Finds the closest unclaimed cover farther than minDist and nearer than 35, or nearer
		/// than 5 when minDist is 0. The loop stops at the first element that is not a CoverObject,
		/// so only the leading run of cover in map's order is searched. A NaN direction accepts any
		/// bearing.
		/// </summary>
		public CoverObject GetNearestCover(IEnumerable<AwayTeamObject> map, float direction, float minDist)
		{
			CoverObject result = null;
			double lowest_dist = 35;

			if (minDist == 0f)
				lowest_dist = 5;
			foreach (AwayTeamObject obj in map)
			{
				if (obj is CoverObject)
				{
					var dist = GetDistanceTo(obj);
					if (dist > minDist && dist < lowest_dist)
					{
						var cover = (CoverObject) obj;
						if (!cover.IsProvidingCover())
						{
							if (float.IsNaN(direction))
							{
								result = cover;
								lowest_dist = dist;
							}
							else
							{
								// Computes the bearing to the cover in degrees, with the same
								// x-from-sine, y-from-cosine convention as MoveToObject. The
								// bearing is offset by direction and wrapped to (-180, 180], and
								// the cover qualifies if the result is within 45 degrees of Angle.
								// For example, bearing 100, direction 0 and Angle 60 give a
								// difference of 40, which is accepted.
								float deltaX = GetX() - obj.GetX();
								float deltaY = GetY() - obj.GetY();
								int target = (int) (Math.Atan2(-deltaX, -deltaY) * 180 / Math.PI - direction);
								if (target > 180)
									target -= 360;
								else if (target <= -180)
									target += 360;
								float difference = target - Angle;
								if (difference > 180)
									difference -= 360;
								else if (difference < -180)
									difference += 360;
								if (difference >= -45 && difference <= 45)
								{
									result = cover;
									lowest_dist = dist;
								}
							}
						}
					}
				}
				else
				{
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Picks the closest opposing object within 5, or within 10 when this object is not
		/// hostile. Like GetNearestCover, it stops at the first non-EnemyObject, so only the
		/// leading run of enemies is searched.
		/// </summary>
		public EnemyObject GetNearestEnemy(IEnumerable<AwayTeamObject> map)
		{
			EnemyObject result = null;
			double lowest_dist = 5;

			if (!IsHostile())
				lowest_dist = 10;
			foreach (AwayTeamObject obj in map)
			{
				if (!(obj is EnemyObject enemy))
				{
					break;
				}
				// Non-hostile objects target hostile ones, and hostile natives target anything
				// non-native. Other hostiles target hostile natives plus non-hostile non-natives.
				// Each rule also skips this object itself.
				if (!IsHostile())
				{
					if (!enemy.IsHostile())
						continue;
				}
				else if (IsNative())
				{
					if (enemy.IsNative())
						continue;
				}
				else
				{
					if (enemy.IsHostile())
					{
						if (!enemy.IsNative())
							continue;
					}
					else
					{
						if (enemy.IsNative())
							continue;
					}
				}
				var dist = GetDistanceTo(obj);
				if (dist < lowest_dist)
				{
					result = enemy;
					lowest_dist = dist;
				}
			}
			return result;
		}

		/// <summary>
		/// Steps moveDist straight toward obj unless already closer than minDist. The step is not
		/// shortened, so it can overshoot. Returns whether it moved.
		/// </summary>
		public bool MoveToObject(AwayTeamObject obj, float moveDist, float minDist)
		{
			if (GetDistanceTo(obj) < minDist)
				return false;
			var angleRad = Math.Atan2(obj.GetX() - GetX(), obj.GetY() - GetY());
			var moveX = GetX() + (moveDist * (float) Math.Sin(angleRad));
			var moveY = GetY() + (moveDist * (float) Math.Cos(angleRad));
			SetCoordinates(moveX, moveY);
			return true;
		}

		/// <summary>
		/// Runs one movement tick and returns true when the object moved or is holding an attack
		/// order. The desired Dist is 3, or 2.5 for non-hostiles and 0 for melee attackers.
		/// </summary>
		public bool Move(float moveDist, IEnumerable<AwayTeamObject> map, float direction)
		{
			var hostile = IsHostile();
			float desired_dist = 3f;
			if (!hostile)
				desired_dist -= 0.5f;
			else if (IsMelee())
				desired_dist = 0f;
			// Active comms orders take precedence. An order that has run its course breaks out to
			// the cover logic below.
			if (following_orders)
			{
				switch (comms_order)
				{
				// Advance closes Dist until the desired range is reached, then falls through. A
				// hostile's taunt expires after TAUNT_DELAY, and taunt_time becomes 0 so the check
				// does not fire again.
				case LeaderView.HAIL_ALLY_ADVANCE:
					if (Dist > desired_dist)
					{
						SetLocation(Angle, Dist - moveDist);
						if (IsHostile() && taunt_time != 0 && taunt_time != -1 && Environment.TickCount - taunt_time > AwayTeamGame.TAUNT_DELAY)
						{
							SetCommsOrder(-1);
							taunt_time = 0;
						}
						return true;
					}
					break;
				// Retreat moves outward every tick. Past Dist 40 the hit points are zeroed and the
				// order ends, and a hostile's bluff ends after TAUNT_DELAY.
				case LeaderView.HAIL_ALLY_RETREAT:
					SetLocation(Angle, Dist + moveDist);
					if (Dist > 40f)
					{
						hit_points = 0;
						SetCommsOrder(-1);
					}
					if (IsHostile() && bluff_time != 0 && bluff_time != -1 && Environment.TickCount - bluff_time > AwayTeamGame.TAUNT_DELAY)
					{
						SetCommsOrder(-1);
						bluff_time = 0;
					}
					return true;
				// Sidesteps perpendicular to Angle, offset by 90 degrees for left and 270 for
				// right. There is no end condition here.
				case LeaderView.HAIL_ALLY_LEFT:
				case LeaderView.HAIL_ALLY_RIGHT:
					int local_angle = comms_order == LeaderView.HAIL_ALLY_LEFT ? 90 : 270;
					var moveX1 = GetX() + (moveDist * (float) Math.Sin((Angle + local_angle) * Math.PI / 180));
					var moveY1 = GetY() + (moveDist * (float) Math.Cos((Angle + local_angle) * Math.PI / 180));
					SetCoordinates(moveX1, moveY1);
					return true;
				// Defend follows the target, to within 3 of an EnemyObject or within 0.5 of any
				// other object. The order ends when the target is gone or has surrendered.
				case LeaderView.HAIL_ALLY_DEFEND:
					if (path_cover is EnemyObject enemy)
					{
						if (path_cover.IsDestroyed() || enemy.IsSurrendered())
						{
							following_orders = false;
							comms_order = -1;
							path_cover = null;
							break;
						}
						else
						{
							MoveToObject(path_cover, moveDist, 3f);
						}
					}
					else
					{
						if (path_cover == null || path_cover.IsDestroyed())
						{
							following_orders = false;
							comms_order = -1;
							path_cover = null;
							break;
						}
						else
						{
							MoveToObject(path_cover, moveDist, 0.5f);
						}
					}
					return true;
				// Attack holds position while the target stands. path_cover is cast to
				// EnemyObject, so this order expects an enemy target.
				case LeaderView.HAIL_ALLY_ATTACK:
					if (path_cover == null || path_cover.IsDestroyed() || ((EnemyObject) path_cover).IsSurrendered())
					{
						following_orders = false;
						comms_order = -1;
						path_cover = null;
					}
					else
					{
						return true;
					}
					break;
				}
			}
			// Non-hostiles beyond range and melee attackers walk straight in once inside Dist 5,
			// without seeking cover.
			if ((!hostile && Dist > desired_dist) || (IsMelee()))
			{
				if (Dist < 5)
				{
					SetLocation(Angle, Dist - moveDist);
					return true;
				}
			}
			if (Dist > desired_dist)
			{
				// Without current cover, a hostile inside 5 takes the nearest free cover within 5
				// in any direction, while others look for cover 5 to 35 away roughly along
				// direction. If none is found the object walks straight in; otherwise it claims
				// the cover with SetCoverObject.
				if (path_cover == null)
				{
					if (hostile && Dist < 5)
					{
						path_cover = GetNearestCover(map, float.NaN, 0f);
					}
					else
					{
						path_cover = GetNearestCover(map, direction, 5f);
					}
					if (path_cover == null)
					{
						SetLocation(Angle, Dist - moveDist);
						return true;
					}
					((CoverObject) path_cover).SetCoverObject(this);
				}
				// At cover the object waits, returning false. After 10 seconds it leaves if Dist
				// is above 5 or it is a melee attacker, and new cover is chosen on a later tick.
				if (mined_flash != -1)
				{
					if (Environment.TickCount - mined_flash > 10000)
					{
						if (Dist > 5 || IsMelee())
						{
							path_cover = null;
							mined_flash = -1;
						}
					}
					return false;
				}
				// MoveToObject returns false once within COVER_RANGE, which marks arrival and
				// starts the cover timer.
				if (MoveToObject(path_cover, moveDist, AwayTeamGame.COVER_RANGE))
					return true;
				if (mined_flash == -1)
					mined_flash = Environment.TickCount;
			}
			return false;
		}

		/// <summary>
		/// The colour encodes scan state and side, with a second shade while behind cover: grey
		/// when unidentified, cyan or light blue for the player side, yellow or orange for
		/// surrendered and peaceful natives, and red or brown for the rest.
		/// </summary>
		public override void Draw(float x, float y, float strokeWidth, float meterRange, float angle, Canvas canvas, Paint paint)
		{
			if (scan_level == UNIDENTIFIED)
			{
				paint.Color = Color.Gray;
			}
			else if (side == PLAYER_SIDE)
			{
				paint.Color = mined_flash == -1 ? Color.Cyan : Color.LightBlue;
			}
			else if (side == SURRENDERED || side == NATIVE_SIDE)
			{
				paint.Color = mined_flash == -1 ? Color.Yellow : Color.Orange;
			}
			else
			{
				paint.Color = mined_flash == -1 ? Color.Red : Color.Brown;
			}
			canvas.DrawCircle(x, y, strokeWidth * 5f, paint);
		}
	
		/// <summary>
		/// drawShields and drawSetting show the shield bar and resistance row only after a full
		/// scan, and only to the listed roles.
		/// </summary>
		public override void DrawHealthIndicator(float x, float y, float grid, float strokeWidth, int role, Canvas canvas, Paint paint)
		{
			bool drawShields = scan_level == SCANNED && (role == AwayTeamGame.SCOUT || role == AwayTeamGame.DOCTOR);
			bool drawSetting = scan_level == SCANNED && (role == AwayTeamGame.SCOUT || role == AwayTeamGame.DOCTOR 
				|| role == AwayTeamGame.TECHNICIAN || role == AwayTeamGame.LEADER);
			float baseX = x + strokeWidth * 8;
			float midX = x + strokeWidth * 12;
			float endX = x + strokeWidth * 16;
			float rightX = x + strokeWidth * 18;
			float textX = x + strokeWidth * 24;

			//All Enemies Have Stun Levels
			if (hit_points > 50)
			{
				paint.Color = Color.Cyan;
			}
			else if (hit_points > 25)
			{
				paint.Color = Color.Yellow;
			}
			else
			{
				paint.Color = Color.Red;
			}
			// The diamond uses the colour picked above from fixed thresholds of 50 and 25 hit
			// points, regardless of half_max_hp.
			paint.StrokeWidth = strokeWidth * 2f;
			paint.StrokeCap = Paint.Cap.Square;
			canvas.DrawLine(midX, y, baseX, y + (4 * strokeWidth), paint); // Top +
			canvas.DrawLine(baseX, y + (4 * strokeWidth), midX, y + (8 * strokeWidth), paint); // Down +
			canvas.DrawLine(midX, y + (8 * strokeWidth), endX, y + (4 * strokeWidth), paint); // Down -
			canvas.DrawLine(endX, y + (4 * strokeWidth), midX, y, paint); // Top -
			RectF rect = new RectF();
			paint.Color = Color.Yellow;
			paint.StrokeWidth = strokeWidth;
			paint.StrokeCap = Paint.Cap.Butt;
			paint.SetStyle(Paint.Style.Fill);
			paint.Alpha = 192;
			// The stun bar width is grid × stun_level / 50, so a full 100 fills the two-grid
			// outline drawn below; for example, 50 fills half.
			if (stun_level > 0)
			{
				rect.Set(textX, y, textX + (grid * stun_level / 50f), y + (grid * 0.2f));
				canvas.DrawRect(rect, paint);
			}
			if (drawShields)
			{
				paint.Color = AwayTeamGame.GetAccentColor();
				if (hit_points > 0)
				{
					// The shield bar uses hit_points / half_max_hp, so full health fills two grid
					// units for every race, such as a Torgoth at 125 / 62.5.
					rect.Set(textX, y + (grid * 0.4f), textX + (grid * hit_points / half_max_hp), y + (grid * 0.6f));
					canvas.DrawRect(rect, paint);
				}
			}
			paint.SetStyle(Paint.Style.Stroke);
			paint.Color = Color.White;
			rect.Set(textX, y, textX + (grid * 2.0f), y + (grid * 0.2f));
			canvas.DrawRect(rect, paint);
			if (drawShields)
			{
				rect.Set(textX, y + (grid * 0.4f), textX + (grid * 2.0f), y + (grid * 0.6f));
				canvas.DrawRect(rect, paint);
			}
			//Numeric resistances and right-hand labels
			if (drawSetting)
			{
				// Draws one resistance entry per setting label. Doctors see entries 0, 2 and 4
				// moved to slots 1, 2 and 3, and technicians see only entries 1 to 3.
				paint.SetStyle(Paint.Style.Fill);
				if (!drawShields)
					canvas.DrawText("Setting", textX, y + (grid * 0.65f), paint);
				y += grid * 0.82f;
				for (int j = 0; j < 5; j++)
				{
					float local_x = j * grid * 0.65f;
					if (role == AwayTeamGame.DOCTOR)
					{
						if (j == 1 || j == 3)
							continue;
						if (j == 0)
							local_x = 1 * grid * 0.65f;
						if (j == 4)
							local_x = 3 * grid * 0.65f;
					}
					if (role != AwayTeamGame.TECHNICIAN || (j != 0 && j != 4))
					{
						// label is filled by GetLeftText, so this relies on that method having
						// run.
						canvas.DrawText(label[j], x + local_x, y + (grid * 0.6f), paint);
						var resistance = GetResistance(j);

						// Resistance below 3 draws a green bar from resistance × 0.2 grid down to
						// 0.6 grid, taller for weaker resistance (0 spans 0 to 0.6). Resistance 3
						// and above draws a red bar from 0.54 grid to resistance × 0.2 grid; for
						// example, 4 spans 0.54 to 0.8.
						if (resistance < 3)
						{
							paint.Color = Color.Green;
							paint.Alpha = 172;
							rect.Set(midX + local_x, y + (resistance * grid * 0.2f), rightX + local_x, y + (0.6f * grid));
						}
						else
						{
							paint.Color = Color.Red;
							paint.Alpha = 192;
							rect.Set(midX + local_x, y + (0.54f * grid), rightX + local_x, y + (resistance * grid * 0.2f));
						}
						canvas.DrawRect(rect, paint);
						paint.Color = Color.White;
					}
				}
			}
		}

		/// <summary>
		/// Draws one intel_array line chosen by race flags for scouts, technicians and leaders, and
		/// by the plague-cured and blood-drawn flags for doctors. Other roles draw nothing.
		/// intel_array is loaded by GetRightText, which must run first.
		/// </summary>
		public void DrawIntelPane(float x, float y, int role, Canvas canvas, Paint paint)
		{
			if (role == AwayTeamGame.SCOUT || role == AwayTeamGame.TECHNICIAN || role == AwayTeamGame.LEADER)
			{
				string line1 = "";
				if (IsSuicideBomber())
				{
					line1 = intel_array[0];
				}
				else if (subtype == SKARAAN)
				{
					if (enter_melee_range)
						line1 = intel_array[1];
					else
						line1 = intel_array[2];
					if (healer)
						line1 += " " + intel_array[3];
				}
				if (line1.Length > 0)
				{
					paint.Color = Color.White;
					canvas.DrawText(line1, x, y, paint);
					paint.Color = AwayTeamGame.GetTextColor();
				}
			}
			if (role == AwayTeamGame.DOCTOR)
			{
				string line2 = "";
				if (IsPlagueCured())
				{
					if (IsHostile())
						line2 = intel_array[5];
					else
						line2 = intel_array[4];
				}
				if (IsBloodDrawn())
				{
					if (line2.Length > 0)
						line2 += " " + intel_array[6];
					else
						line2 += intel_array[6];
				}
				if (line2.Length > 0)
				{
					paint.Color = Color.White;
					canvas.DrawText(line2, x, y, paint);
					paint.Color = AwayTeamGame.GetTextColor();
				}
			}
		}

		/// <summary>
		/// Returns the race name, offset by MAX_TYPE for natives, so the array holds one off-world
		/// and one native entry per race. It also fills the static label array used by
		/// DrawHealthIndicator.
		/// </summary>
		protected override string GetLeftText(Context context)
		{
			if (scan_level == UNIDENTIFIED)
			{
				return "Unknown Lifeform";
			}
			else
			{
				if (label == null)
				{
					string[] labels = context.Resources.GetStringArray(Resource.Array.action_labels);
					label = new string[labels.Length];
					for (int i = 0; i < labels.Length; i++)
						label[i] = labels[i].Substring(0, 1);
				}
				if (enemy_race_array == null)
					enemy_race_array = context.Resources.GetStringArray(Resource.Array.target_type);
				if (side < NATIVE_SIDE)
					return enemy_race_array[subtype];
				else
					return enemy_race_array[subtype + MAX_TYPE];
			}
		}

		/// <summary>
		/// Composites the portrait once onto a 686 × 514 black bitmap: three copies of the race
		/// sheet (left, right and centre; only the centre for Torgoths), each picking random
		/// layers. Each destRect must be set before its copy because the helpers draw into it.
		/// Afterwards destRect becomes the screen placement from this first call's x and y and is
		/// reused later, so both the position and the random look stay fixed for the object.
		/// </summary>
		public override void DrawRightText(float x, float y, float width, float charHeight, Context context, Canvas canvas, Paint paint)
		{
			base.DrawRightText(x, y, width, charHeight, context, canvas, paint);
			if (scan_level == UNIDENTIFIED)
				return;
			if (b_portrait == null)
			{
				b_portrait = Bitmap.CreateBitmap(686, 514, Bitmap.Config.Argb8888);
				var c_temp = new Canvas(b_portrait);
				c_temp.DrawColor(Color.Black);
				var b_temp = AwayTeamView.getRaceBitmap(subtype, context);
				if (b_temp != null)
				{
					switch (subtype)
					{
					default:
						destRect = new RectF(-64, 62, 322, 448);
						CopyTerranPortrait(c_temp, b_temp);
						destRect = new RectF(382, 62, 768, 448);
						CopyTerranPortrait(c_temp, b_temp);
						destRect = new RectF(87, 0, 599, 512);
						CopyTerranPortrait(c_temp, b_temp);
						break;
					case XIMNI:
						destRect = new RectF(-64, 62, 322, 448);
						CopyEnemyPortrait(c_temp, b_temp);
						destRect = new RectF(382, 62, 768, 448);
						CopyEnemyPortrait(c_temp, b_temp);
						destRect = new RectF(87, 0, 599, 512);
						CopyEnemyPortrait(c_temp, b_temp);
						break;
					case KRALIEN:
						destRect = new RectF(-144, 46, 242, 432);
						CopyEnemyPortrait(c_temp, b_temp);
						destRect = new RectF(350, 62, 736, 448);
						CopyEnemyPortrait(c_temp, b_temp);
						destRect = new RectF(87, 0, 599, 512);
						CopyEnemyPortrait(c_temp, b_temp);
						break;
					case ARVONIAN:
						destRect = new RectF(-96, 62, 290, 448);
						CopyEnemyPortrait(c_temp, b_temp);
						destRect = new RectF(382, 62, 768, 448);
						CopyEnemyPortrait(c_temp, b_temp);
						destRect = new RectF(87, 0, 599, 512);
						CopyEnemyPortrait(c_temp, b_temp);
						break;
					case TORGOTH:
						destRect = new RectF(87, 0, 599, 512);
						CopyEnemyPortrait(c_temp, b_temp);
						break;
					case SKARAAN:
						destRect = new RectF(-128, 62, 258, 448);
						CopyEnemyPortrait(c_temp, b_temp);
						destRect = new RectF(382, 62, 768, 448);
						CopyEnemyPortrait(c_temp, b_temp);
						destRect = new RectF(87, 0, 599, 512);
						CopyEnemyPortrait(c_temp, b_temp);
						break;
					}
				}
				srcRect = null;
				destRect = new RectF(x, y + (charHeight * 1.2f), x + width, (y + width) - (charHeight * 1.2f));
			}
			canvas.DrawBitmap(b_portrait, null, destRect, null);
		}

		/// <summary>
		/// Picks one of two layouts at random. 1542 is three 514-pixel tile strides, so its
		/// multiples select three-column blocks of the sheet.
		/// </summary>
		private void CopyTerranPortrait(Canvas c_temp, Bitmap b_temp)
		{
			if (AwayTeamGame.Random() > 0.5)
			{
				CopyPortrait(c_temp, b_temp, 0);
				CopyPortraitThreeCol(c_temp, b_temp, 6, 1, 0);
				CopyPortraitThreeCol(c_temp, b_temp, 6, 7, 0);
				CopyPortraitThreeCol(c_temp, b_temp, 10, 13, 0);
				// Pick a hat!
				CopyPortraitThreeCol(c_temp, b_temp, 18, 0, 1542 * 2);
				// Pick a tattoo!
				if (AwayTeamGame.Random() < 0.5)
					CopyPortraitThreeCol(c_temp, b_temp, 11, 0, 4640);
				// Pick a face!
				if (AwayTeamGame.Random() < 0.5)
					CopyPortraitThreeCol(c_temp, b_temp, 9, 0, 1542 * 4);
			}
			else
			{
				// Pick a species
				CopyPortrait(c_temp, b_temp, 1542);
				CopyPortraitThreeCol(c_temp, b_temp, 6, 1, 1542);
				CopyPortraitThreeCol(c_temp, b_temp, 6, 7, 1542);
				CopyPortraitThreeCol(c_temp, b_temp, 10, 13, 1542);
				// mixUp is drawn from 3 to 12 and then spread out by the bumps. For example, 5
				// becomes 8 and then 11, which gives column 11 % 3 = 2 and row 11 / 3 = 3 of the
				// block at 1542 × 2. The values 3 and 4 stay as they are, and 12 ends at 21.
				int mixUp = (int) (AwayTeamGame.Random() * 10) + 3;
				if (mixUp > 4)
					mixUp += 3;
				if (mixUp > 7)
					mixUp += 3;
				if (mixUp > 11)
					mixUp += 3;
				srcRect = new Rect(1542 * 2 + (514 * (mixUp % 3)), 514 * (mixUp / 3), 512 + 1542 * 2 + (514 * (mixUp % 3)), 512 + (514 * (mixUp / 3)));
				c_temp.DrawBitmap(b_temp, srcRect, destRect, null);
				CopyPortraitThreeCol(c_temp, b_temp, 18, 0, 1542 * 2);
				if (AwayTeamGame.Random() < 0.5)
					CopyPortraitThreeCol(c_temp, b_temp, 9, 0, 1542 * 4);
			}
		}

		/// <summary>
		/// Draws the base tile, then random layers from fixed tile ranges; on some rolls a layer is
		/// skipped.
		/// </summary>
		private void CopyEnemyPortrait(Canvas c_temp, Bitmap b_temp)
		{
			CopyPortrait(c_temp, b_temp, 0);
			CopyPortraitPart(c_temp, b_temp, 5, 1, 0, 0, false);
			if (AwayTeamGame.Random() < 0.4)
				CopyPortraitPart(c_temp, b_temp, 2, 2, 0, 514, true);
			else
				CopyPortraitPart(c_temp, b_temp, 3, 4, 514, 0, false);
			if (AwayTeamGame.Random() < 0.4)
				CopyPortraitPart(c_temp, b_temp, 2, 5, 0, 0 * 514, true);
			else
			{
				if (AwayTeamGame.Random() < 0.8)
					CopyPortraitPart(c_temp, b_temp, 3, 1, 514, 0, false);
			}
			if (AwayTeamGame.Random() < 0.2)
				CopyPortraitPart(c_temp, b_temp, 1, 6, 0, 0 * 514, false);
			else
				CopyPortraitPart(c_temp, b_temp, 4, 1, 0, 0, true);
		}

		/// <summary>
		/// Copies the 512-pixel tile in the top row of the sheet, starting at x offset.
		/// </summary>
		private void CopyPortrait(Canvas c_temp, Bitmap b_temp, int offset)
		{
			srcRect = new Rect(offset, 0, offset + 512, 512);
			c_temp.DrawBitmap(b_temp, srcRect, destRect, null);
		}

		/// <summary>
		/// Picks a random piece in [start, start + options) and steps 514 pixels per piece, along
		/// the row when horizontal and down the column otherwise. Tiles are 512 pixels with a
		/// 2-pixel gap.
		/// </summary>
		private void CopyPortraitPart(Canvas c_temp, Bitmap b_temp, int options, int start, int xoffset, int yoffset, bool horizontal)
		{
			var piece = (int) (AwayTeamGame.Random() * options) + start;
			if (horizontal)
			{
				srcRect = new Rect(xoffset + (514 * piece), 0 + yoffset, 512 + xoffset + (514 * piece), 512 + yoffset);
			}
			else
			{
				srcRect = new Rect(0 + xoffset, yoffset + (514 * piece), 0 + xoffset + 512, 512 + yoffset + (514 * piece));
			}
			c_temp.DrawBitmap(b_temp, srcRect, destRect, null);
		}

		/// <summary>
		/// Lays pieces out three per row; for example, piece 7 is column 1, row 2, at x offset +
		/// 514 and y 1029.
		/// </summary>
		private void CopyPortraitThreeCol(Canvas c_temp, Bitmap b_temp, int options, int start, int offset)
		{
			var piece = (int) (AwayTeamGame.Random() * options) + start;
			srcRect = new Rect(offset + (514 * (piece % 3)), 1 + (514 * (piece / 3)), 512 + offset + (514 * (piece % 3)), 513 + (514 * (piece / 3)));
			c_temp.DrawBitmap(b_temp, srcRect, destRect, null);
		}

		/// <summary>
		/// Returns description text with the same native offset as GetLeftText, and also loads
		/// intel_array for DrawIntelPane.
		/// </summary>
		protected override string GetRightText(Context context)
		{
			if (scan_level == UNIDENTIFIED)
			{
				return context.Resources.GetString(Resource.String.no_data);
			}
			else
			{
				if (intel_array == null)
					intel_array = context.Resources.GetStringArray(Resource.Array.enemy_intel);
				if (enemy_descrip_array == null)
					enemy_descrip_array = context.Resources.GetStringArray(Resource.Array.target_opts);
				if (side < NATIVE_SIDE)
					return enemy_descrip_array[subtype];
				else
					return enemy_descrip_array[subtype + MAX_TYPE];
			}
		}

		public override string ToString()
		{ // Overridden for testing diagnostics.
			return base.ToString() + "," + side + "," + stun_level + "," + enter_melee_range;
		}
	}
}
