/*
 * Represents a cover object in the away-team field, either foliage or equipment by subtype. Create
 * picks the subtype from the shipboard flag, IsBiological and the text getters read it, and
 * cover_enemy records the enemy sheltering behind it until that enemy is destroyed.
 */
using System;
using Android.Content;
using Android.Graphics;

namespace ArtemisAway
{
	public class CoverObject : AwayTeamObject 
	{
		public const int FOLIAGE = 0;
		public const int EQUIPMENT = 100;
		
		public CoverObject(int subtype, float minDist, bool shipboard) : base(minDist, AwayTeamGame.MAX_DIST)
		{
			this.subtype = subtype;
		}
		
		public CoverObject(float angle, float dist, byte[] stats, byte[] resistance, int selection) : 
            base(angle, dist, stats, resistance, selection)
		{}

		public override int GetPacketType()
		{
			return 0;
		}

		public static CoverObject Create(bool shipboard)
		{
			bool equipment = shipboard;
			// With a 0.2 chance the choice flips, so shipboard calls mostly yield equipment and
			// other calls mostly foliage.
			if(AwayTeamGame.Random() < 0.2)
				equipment = !shipboard;

			if(equipment)
  				return new CoverObject(EQUIPMENT, 3.0f, shipboard);
  			else
				return new CoverObject(FOLIAGE, 3.0f, shipboard);
		}

		public override bool IsBiological()
		{
			// Any subtype below 100 counts as biological, so FOLIAGE (0) does and EQUIPMENT does
			// not.
			return subtype < EQUIPMENT;
		}

		public override bool IsElectronic()
		{
			return false;
		}

		protected EnemyObject cover_enemy;

		public bool IsProvidingCover()
		{
			// A destroyed enemy is dropped here, so the object stops reporting cover without a
			// separate clear call.
			if(cover_enemy != null && cover_enemy.IsDestroyed())
				cover_enemy = null;

			return (cover_enemy != null);
		}

		public void SetCoverObject(EnemyObject enemy)
		{
			cover_enemy = enemy;
		}

		public override void Draw(float x, float y, float strokeWidth, float meterRange, float angle, Canvas canvas, Paint paint) 
		{
			if(mined_flash != -1)
			{
				// While mined_flash is set the object blinks: it is red for the first 250 ms of
				// each cycle, and once more than 1000 ms have passed the cycle restarts from the
				// current tick.
				if(Environment.TickCount - mined_flash < 250.0f)
					paint = new Paint(paint) { Color = Color.Red };
				else if(Environment.TickCount - mined_flash > 1000.0f)
					mined_flash = Environment.TickCount;
			}

			canvas.DrawCircle(x, y, strokeWidth * 3.0f, paint);
		}

		protected override string GetLeftText(Context context) 
		{
			if(subtype == EQUIPMENT)
				return "Tech Equipment";
			else
				return "Organic Foliage";
		}
		
		protected override string GetRightText(Context context) 
		{
			if(subtype == EQUIPMENT)
				return context.Resources.GetString(Resource.String.away_team_cover_equipment_class);
			else
				return context.Resources.GetString(Resource.String.away_team_cover_foliage_class);
		}
	}
}
