/*
 * Base class for away-team map objects, which stores each one in polar form (angle in degrees,
 * distance) and draws its health bar and text readouts; ReadoutPanel renders a scrolling list of
 * two-line instructions or messages. Objects are built either fresh, with a random or given
 * position and a shuffled resistance ranking, or from encoded data through Create, which passes
 * stats bytes, a resistance array and packed selection bits to the decoding constructor. GetStats,
 * GetResistance and GetSelectionBits produce the same three forms that SetStats, SetResistance and
 * SetSelectionBits read back, so each pair must change together. ReadoutPanel sets its row count
 * lazily in DrawPanel, and its scrolling maths reads that count afterwards.
 */
using Android.Content;
using Android.Graphics;
using System;
using System.Collections.Generic;
using Android.Runtime;

namespace ArtemisAway
{
    public abstract class AwayTeamObject
    {
        /// <summary>
        /// Scan levels; IsScanComplete counts any level above UNIDENTIFIED as complete.
        /// </summary>
        public const int UNIDENTIFIED = 0;
        public const int IDENTIFIED = 1;
        public const int SCANNED = 2;

        /// <summary>
        /// Permutation of the ranks 0..4, one per setting 1..5, where rank 0 takes the most damage
        /// (see GetHPDamage). Shuffled when built fresh, taken as given when decoded.
        /// </summary>
        private readonly byte[] resistance;

        /// <summary>
        /// Return codes for LeftTextClick and RightTextClick; ACTIVATE_WARN shares ERROR's value,
        /// so the two cannot be told apart by callers.
        /// </summary>
        public const int NONE = 0;
        public const int ERROR = 1;
        public const int POWER_DOWN = 2;
        public const int POWER_UP = 3;
        public const int ACTIVATE_WARN = ERROR;
        public const int ACTIVATE_CONSOLE = 4;

        public const int TACTICAL_ROLE = AwayTeamGame.SCOUT;
        public const int MEDICAL_ROLE = AwayTeamGame.MARINE;
        public const int SCIENCE_ROLE = AwayTeamGame.DOCTOR;
        public const int ENGINEERING_ROLE = AwayTeamGame.TECHNICIAN;
        public const float SCANNER_DISTANCE = AwayTeamGame.INTERACT_RANGE;
        public const int STATUS_STATE = 192;

        /// <summary>
        /// Bit packed into the selection integer next to the RoleSelection bits to carry the mined
        /// state; it is stripped before the bits reach RoleSelection.
        /// </summary>
        protected const int MINED_FLAG = 32;
        protected static AwayTeamScore score;
        private RoleSelection selected;
        protected int subtype;
        protected int scan_level;
        protected float hit_points;
        /// <summary>
        /// Environment.TickCount in milliseconds when mining began, or -1 when not mined; IsMined
        /// only tests for -1.
        /// </summary>
        protected long mined_flash = -1;
        /// <summary>
        /// Half-width in degrees of the cone tested by IsWithinQuadrant, so 45 gives a 90-degree
        /// view.
        /// </summary>
        protected int quadrant = 45;

        public abstract bool IsBiological();
        public abstract bool IsElectronic();
        public abstract void Draw(float x, float y, float strokeWidth, float meterRange,
                                    float angle, Canvas canvas, Paint paint);
        protected abstract string GetLeftText(Context context);
        protected abstract string GetRightText(Context context);
        public abstract int GetPacketType();

        public float Angle { get; protected set; }
        public float Dist { get; protected set; }
        public int Index { get; protected set; }

        /// <summary>
        /// Shared by the fresh-object constructors: takes the current map size as Index, fills
        /// resistance with 0..4 before shuffling so it stays a permutation, and starts with no role
        /// selected.
        /// </summary>
        protected AwayTeamObject(int scan_level, float hit_points)
        {
            Index = AwayTeamGame.GetMapSize();
            this.scan_level = scan_level;
            this.hit_points = hit_points;
            resistance = new byte[5];
            for (int i = 0; i < 5; i++)
            {
                resistance[i] = (byte)i;
            }
            ShuffleArray();
            selected = new RoleSelection();
        }

        /// <summary>
        /// With Random in [0, 1), the angle lands in [-180, 180) and the distance in [min_dist,
        /// max_dist); e.g. 0.5 with a range of 1..3 gives angle 0 and distance 2.
        /// </summary>
        public AwayTeamObject(float min_dist, float max_dist) : this(UNIDENTIFIED, 100)
        {
            Angle = (float)(AwayTeamGame.Random() * 360) - 180;
            Dist = (float)(AwayTeamGame.Random() * (max_dist - min_dist) + min_dist);
        }

        public AwayTeamObject(float angle, float dist, int scan_level) : this(scan_level, 100)
        {
            Angle = angle;
            Dist = dist;
        }

        /// <summary>
        /// Decoding constructor used by Create: Index is left for Create to assign, and the passed
        /// resistance array is kept by reference rather than copied.
        /// </summary>
        public AwayTeamObject(float angle, float dist, byte[] stats, byte[] resistance, int selection)
        {
            Angle = angle;
            Dist = dist;
            SetStats(stats);
            this.resistance = resistance;
            // The mined bit starts the flash timer and is removed so RoleSelection gets only role
            // bits, the same handling as SetSelectionBits.
            if ((selection & MINED_FLAG) == MINED_FLAG)
            {
                if (mined_flash == -1)
                {
                    mined_flash = Environment.TickCount;
                }
                selection = selection & ~MINED_FLAG;
            }
            else
            {
                mined_flash = -1;
            }
            selected = new RoleSelection(selection);
        }

        public static void SetScore(AwayTeamScore value)
        {
            score = value;
        }

        /// <summary>
        /// Polar to Cartesian: Angle 0, Dist 2 gives (0, -2); Angle 90, Dist 2 gives (-2, 0).
        /// SetCoordinates is the inverse.
        /// </summary>
        public float GetX()
        {
            return (float)(-(Dist * Math.Sin((Angle) * Math.PI / 180)));
        }

        public float GetY()
        {
            return (float)(-(Dist * Math.Cos((Angle) * Math.PI / 180)));
        }

        /// <summary>
        /// Same as GetX but with the frame rotated by newAngle degrees; when Angle equals newAngle
        /// the object lies at (0, -Dist).
        /// </summary>
        public float GetX(float newAngle)
        {
            return (float)(-(Dist * Math.Sin((Angle - newAngle) * Math.PI / 180)));
        }

        public float GetY(float newAngle)
        {
            return (float)(-(Dist * Math.Cos((Angle - newAngle) * Math.PI / 180)));
        }

        public double GetDistanceTo(AwayTeamObject obj)
        {
            return GetDistanceTo(obj.GetX(), obj.GetY());
        }

        /// <summary>
        /// Euclidean distance in the same units as Dist, taken through the Cartesian forms of both
        /// points.
        /// </summary>
        public double GetDistanceTo(float x, float y)
        {
            return Math.Sqrt((GetX() - x) * (GetX() - x) + (GetY() - y) * (GetY() - y));
        }

        /// <summary>
        /// Indexes the array directly, so setting here is 0..4, whereas GetHPDamage maps settings
        /// 1..5 onto indexes 0..4.
        /// </summary>
        public int GetResistance(int setting)
        {
            return resistance[setting];
        }

        /// <summary>
        /// Returns the live array, so changes made by the caller alter this object.
        /// </summary>
        internal byte[] GetResistance()
        {
            return resistance;
        }

        public int GetSubtype()
        {
            return subtype;
        }

        public int GetScanLevel()
        {
            return scan_level;
        }

        public virtual bool IsScanComplete()
        {
            return scan_level > UNIDENTIFIED;
        }

        /// <summary>
        /// Hit points above 0 mean alive; this is also true for 0, negatives and NaN, while
        /// CanBeDestroyed matches exactly 0 and HasBeenDestroyed only NaN.
        /// </summary>
        public bool IsDestroyed()
        {
            return !(hit_points > 0);
        }

        public bool CanBeDestroyed()
        {
            return hit_points == 0;
        }

        public bool HasBeenDestroyed()
        {
            return float.IsNaN(hit_points);
        }

        public float GetHitPoints()
        {
            return hit_points;
        }

        /// <summary>
        /// Four-byte record read back by SetStats: subtype, scan level, hit points plus one (NaN as
        /// 0xff) and a zero byte. Fractions are truncated, so 49.7 hit points encode as 50 and
        /// decode as 49; whole values from 0 to 253 round-trip.
        /// </summary>
        internal virtual byte[] GetStats()
        {
            byte[] stats = new byte[4];
            stats[0] = (byte)subtype;
            stats[1] = (byte)scan_level;
            if (float.IsNaN(hit_points))
            {
                stats[2] = 0xff;
            }
            else
            {
                stats[2] = ((byte)(hit_points + 1));
            }
            stats[3] = 0;
            return stats;
        }

        public virtual bool IsMined()
        {
            return mined_flash != -1;
        }

        /// <summary>
        /// Setting 0 always gives 0.75 times PLAYER_DAMAGE; settings 1..5 look up this object's
        /// rank, from 2x at rank 0 down to 0.75x at rank 4. E.g. setting 3 with resistance[2] equal
        /// to 1 gives 1.5x. Settings above 5 fall outside the array.
        /// </summary>
        public virtual float GetHPDamage(int setting)
        {
            float base_damage = AwayTeamGame.PLAYER_DAMAGE;
            if (setting == 0)
            {
                return base_damage * 0.75f;
            }
            else
            {
                switch (resistance[setting - 1])
                {
                    case 0:
                        return base_damage * 2;
                    case 1:
                        return base_damage * 1.5f;
                    case 2:
                        return base_damage * 1.25f;
                    case 3:
                        return base_damage * 1;
                    case 4:
                        return base_damage * 0.75f;
                    default:
                        return base_damage * 0.75f;
                }
            }

        }

        public bool IsSelected()
        {
            return selected.IsSelected();
        }

        public bool IsSelected(RoleSelection.Select role)
        {
            return selected.IsSelected(role);
        }

        /// <summary>
        /// Adds MINED_FLAG to RoleSelection's bits so one integer carries both; SetSelectionBits
        /// splits them again.
        /// </summary>
        internal virtual int GetSelectionBits()
        {
            int bits = selected.GetSelectionBits();
            if (IsMined())
            {
                bits |= MINED_FLAG;
            }
            return bits;
        }

        /// <summary>
        /// Objects closer than 0.25 always count as in view. newAngle is truncated to whole degrees
        /// and the difference is folded once into [-180, 180]: newAngle 170 and Angle -170 give
        /// 340, folded to -20, inside the 45-degree quadrant.
        /// </summary>
        public bool IsWithinQuadrant(float newAngle)
        {
            if (Dist < 0.25)
            {
                return true;
            }
            float ang = (int)newAngle - Angle;
            ang += (ang > 180 ? -360 : (ang < -180 ? 360 : 0));
            return ang >= -quadrant && ang <= quadrant;
        }

        /// <summary>
        /// Same test as IsWithinQuadrant, with AwayTeamGame.BLASTER_ANGLE as the half-width.
        /// </summary>
        public bool IsWithinBlasterAngle(float newAngle)
        {
            if (Dist < 0.25)
            {
                return true;
            }
            float ang = (int)newAngle - Angle;
            ang += (ang > 180 ? -360 : (ang < -180 ? 360 : 0));
            return ang >= -AwayTeamGame.BLASTER_ANGLE && ang <= AwayTeamGame.BLASTER_ANGLE;
        }

        public void SetLocation(float angle, float dist)
        {
            Angle = angle;
            Dist = dist;
        }

        /// <summary>
        /// Inverse of GetX and GetY: (0, -2) gives Angle 0, Dist 2, and (-2, 0) gives Angle 90.
        /// Atan2 keeps the angle within (-180, 180].
        /// </summary>
        public void SetCoordinates(float x, float y)
        {
            Angle = (float)(Math.Atan2(-x, -y) * 180 / Math.PI);
            Dist = (float)Math.Sqrt(x * x + y * y);
        }

        public void SetScanLevel(int scan_level)
        {
            this.scan_level = scan_level;
        }

        public void SetHitPoints(float hit_points)
        {
            this.hit_points = hit_points;
        }

        /// <summary>
        /// Reverses GetStats. A 0xff hit-point byte means destroyed: hit points become 0 unless
        /// they are already NaN, so a local NaN state is kept. Other bytes decode as the value
        /// minus one, and byte 3 is ignored.
        /// </summary>
        internal virtual void SetStats(byte[] stats)
        {
            subtype = stats[0];
            scan_level = stats[1];
            if (stats[2] == 0xff)
            {
                if (!float.IsNaN(hit_points))
                {
                    hit_points = 0;
                }
            }
            else
            {
                hit_points = stats[2] - 1;
            }
        }

        /// <summary>
        /// Copies element by element into the existing array, so references handed out by
        /// GetResistance see the new ranks; resistances needs at least five entries.
        /// </summary>
        internal virtual void SetResistance(byte[] resistances)
        {
            for (int i = 0; i < resistance.Length; i++)
            {
                resistance[i] = resistances[i];
            }
        }

        public void SetSelected(bool selected, RoleSelection.Select role)
        {
            this.selected.SetSelected(selected, role);
        }

        /// <summary>
        /// A set mined bit starts the flash clock only if it is not already running, so repeated
        /// updates keep the first timestamp; a clear bit stops it.
        /// </summary>
        internal virtual void SetSelectionBits(int selection)
        {
            if ((selection & MINED_FLAG) == MINED_FLAG)
            {
                if (mined_flash == -1)
                {
                    mined_flash = Environment.TickCount;
                }
                selection = selection & ~MINED_FLAG;
            }
            else
            {
                mined_flash = -1;
            }
            selected.SetSelectionBits(selection);
        }

        /// <summary>
        /// Unlike SetSelectionBits, marking an object as mined here always restarts the flash
        /// timestamp.
        /// </summary>
        public void SetMined(bool mined)
        {
            if (mined)
            {
                mined_flash = Environment.TickCount;
            }
            else
            {
                mined_flash = -1;
            }
        }

        /// <summary>
        /// The bar is shown to the tactical role always, to science for biological objects and to
        /// engineering for the rest. The fill is hit_points/50 grid units wide, so 100 fills the
        /// two-grid outline and 50 fills half; at 1 or less no fill is drawn. The paint is left
        /// white in stroke style.
        /// </summary>
        public virtual void DrawHealthIndicator(float x, float y, float grid, float strokeWidth,
                                    int role, Canvas canvas, Paint paint)
        {
            if (role == TACTICAL_ROLE ||
                    (role == SCIENCE_ROLE && IsBiological()) ||
                    (role == ENGINEERING_ROLE && !IsBiological()))
            {
                float bar_left = x + strokeWidth * 24;
                RectF bounds = new RectF();
                paint.Color = AwayTeamGame.GetAccentColor();
                paint.StrokeCap = Paint.Cap.Butt;
                paint.SetStyle(Paint.Style.Fill);
                paint.Alpha = 192;
                if (hit_points > 1)
                {
                    bounds.Set(bar_left, y, bar_left + grid * hit_points / 50, y + grid * 0.2f);
                    canvas.DrawRect(bounds, paint);
                }
                paint.SetStyle(Paint.Style.Stroke);
                paint.Color = Color.White;
                bounds.Set(bar_left, y, bar_left + grid * 2, y + grid * 0.2f);
                canvas.DrawRect(bounds, paint);
            }
        }

        public void DrawLeftText(float x, float y, float charHeight,
                    Context context, Canvas canvas, Paint paint)
        {
            // Line pitch is 12% above the character height, and the first baseline sits one pitch
            // below y.
            charHeight *= 1.12f;
            y += charHeight;
            canvas.DrawText(GetLeftText(context), x, y, paint);
            // The angle is shown as 0..359, so -90 becomes 270; the distance is truncated to two
            // decimals, so 3.14159 shows as 3.14.
            int ang = (int)Math.Round(Angle);
            if (ang < 0)
            {
                ang += 360;
            }
            string distance = ang + " deg  "
                                + (((int)(Dist * 100)) / 100.0) + " m";
            canvas.DrawText(distance, x, y + charHeight, paint);
        }

        public virtual void DrawRightText(float x, float y, float width, float charHeight,
                                           Context context, Canvas canvas, Paint paint)
        {
            y += charHeight;
            // Assumes a character is about half as wide as it is tall: width 200 and charHeight 20
            // allow 20 characters per line.
            int line_chars = (int)(width / (charHeight * 0.5f));
            string text = GetRightText(context);
            while (text.Length > 0)
            {
                if (text.Length <= line_chars)
                {
                    canvas.DrawText(text, x, y, paint);
                    text = "";
                }
                else
                {
                    // Backs up from the limit to the last space; if none is found above index 1,
                    // the line is hard-broken at the limit. A space at the break is dropped from
                    // the next line.
                    int index = line_chars;
                    while (text[index] != ' ')
                    {
                        index--;
                        if (index < 1)
                        {
                            index = line_chars;
                            break;
                        }
                    }
                    canvas.DrawText(text.Substring(0, index), x, y, paint);
                    text = text.Substring(text[index] == ' ' ? index + 1 : index);
                }
                y += charHeight;
            }
        }

        /// <summary>
        /// Default for objects that offer no click action.
        /// </summary>
        public virtual int LeftTextClick(int role, AwayTeamView view)
        {
            return AwayTeamObject.NONE;
        }

        public virtual int RightTextClick(int role, AwayTeamView view)
        {
            return AwayTeamObject.NONE;
        }

        /// <summary>
        /// Comma-separated angle, distance, subtype, scan level, hit points and the five resistance
        /// ranks.
        /// </summary>
        public override string ToString()
        {
            return
                Angle + "," +
                Dist + "," +
                subtype + "," +
                scan_level + "," +
                hit_points + "," +
                resistance[0] + "," +
                resistance[1] + "," +
                resistance[2] + "," +
                resistance[3] + "," +
                resistance[4];
        }

        /// <summary>
        /// Maps type codes to classes: 0 cover, 1 beacon, 2 enemy, 4 console. Codes 3, 5 and any
        /// other value give null, so callers must check. The index argument replaces Index on the
        /// new object.
        /// </summary>
        public static AwayTeamObject Create(int type, float angle, float dist,
                        byte[] stats, byte[] resistance, int selection, int index)
        {
            AwayTeamObject obj = null;
            switch (type)
            {
                case 0:
                    obj = new CoverObject(angle, dist, stats, resistance, selection);
                    break;
                case 1:
                    obj = new BeaconObject(angle, dist, stats, resistance, selection);
                    break;
                case 2:
                    obj = new EnemyObject(angle, dist, stats, resistance, selection);
                    break;
                case 3:
                    break;
                case 4:
                    obj = new ConsoleObject(angle, dist, stats, resistance, selection);
                    break;
                case 5:
                    break;
                default:
                    break;
            }
            if (obj != null)
            {
                obj.Index = index;
            }
            return obj;
        }

        /// <summary>
        /// Fisher-Yates shuffle from the last slot down: with Random in [0, 1), each step swaps
        /// slot i with a slot in 0..i, so the array stays a permutation.
        /// </summary>
        protected void ShuffleArray()
        {
            for (int i = resistance.Length - 1; i > 0; i--)
            {
                int index = (int)(AwayTeamGame.Random() * (i + 1));
                byte a = resistance[index];
                resistance[index] = resistance[i];
                resistance[i] = a;
            }
        }

    }

    /// <summary>
    /// Scrollable readout area. In phone mode each entry takes two rows and scroll_line counts
    /// rows, so an odd value starts mid-entry on line two; in tablet mode each entry is one
    /// double-height row and scroll_line counts entries. readout_lines stays 0 until DrawPanel
    /// first runs.
    /// </summary>
    public class ReadoutPanel
    {

        public float Right
        {
            get
            {
                return readout_panel.Right;
            }
        }

        public float Top
        {
            get
            {
                return readout_panel.Top;
            }
        }

        private RectF bounds = new RectF();
        private readonly RectF readout_panel;
        private bool tablet_mode;
        private int readout_lines;
        private int scroll_line;
        /// <summary>
        /// Finger y at the start of a drag; it moves forward each time ScrollTo takes a step.
        /// </summary>
        private float scroll_y;

        public ReadoutPanel(float left, float top, float right, float bottom, bool tablet_mode)
        {
            readout_panel = new RectF(left, top, right, bottom);
            this.tablet_mode = tablet_mode;
        }

        public bool Contains(float x, float y)
        {
            return readout_panel.Contains(x, y);
        }

        public void ResetScroll()
        {
            scroll_line = 0;
        }

        /// <summary>
        /// Advances the view only when it sat at the bottom for count minus one entries, so the
        /// last entry stays visible. Tablet: 5 rows, 8 entries, scroll 2 becomes 3. Phone: 6 rows,
        /// 5 entries (10 rows of text), scroll 2 becomes 4. With an odd row count, the first entry
        /// that overflows scrolls by one: 7 rows and 4 entries give 1.
        /// </summary>
        public void AutoScroll(int count)
        {
            if (tablet_mode)
            {
                if (count > readout_lines && scroll_line == count - readout_lines - 1)
                {
                    scroll_line += 1;
                }
            }
            else
            {
                if (count - 1 == readout_lines / 2 && readout_lines % 2 == 1)
                {
                    scroll_line += 1;
                }
                else if (count > readout_lines / 2 && scroll_line == count * 2 - readout_lines - 2)
                {
                    scroll_line += 2;
                }
            }
        }

        public void StartScroll(float y)
        {
            scroll_y = y;
        }

        /// <summary>
        /// Dragging up by more than one character height scrolls forward one step, and dragging
        /// down scrolls back one; the anchor then resets, so each further charHeight of travel
        /// takes another step. Forward scrolling is capped at count - readout_lines entries in
        /// tablet mode or count*2 - readout_lines rows in phone mode, and backward scrolling stops
        /// at 0.
        /// </summary>
        public void ScrollTo(float y, int count, float charHeight)
        {
            float ypos = scroll_y - y;
            if (Math.Abs(ypos) > charHeight)
            {
                if (ypos > 0)
                {
                    if (tablet_mode)
                    {
                        if (count > readout_lines)
                        {
                            scroll_line += 1;
                            if (scroll_line > count - readout_lines)
                            {
                                scroll_line = count - readout_lines;
                            }
                        }
                    }
                    else if (count > readout_lines / 2)
                    {
                        scroll_line += 1;
                        if (scroll_line > count * 2 - readout_lines)
                        {
                            scroll_line = count * 2 - readout_lines;
                        }
                    }
                }
                else if (scroll_line > 0)
                {
                    scroll_line -= 1;
                }
                scroll_y = y;
            }
        }

        /// <summary>
        /// Computes readout_lines once, on the first draw, from the panel height, with tablet rows
        /// two character heights tall. It then draws the panel in black with the paint's current
        /// style and outlines it in the caller's colour, leaving the paint in stroke style.
        /// </summary>
        public void DrawPanel(Canvas canvas, Paint paint, float charHeight)
        {
            if (readout_lines == 0)
            {
                float height = readout_panel.Bottom - readout_panel.Top;
                if (tablet_mode)
                {
                    readout_lines = (int)Math.Floor(height / charHeight / 2);
                }
                else
                {
                    readout_lines = (int)Math.Floor(height / charHeight);
                }
            }
            var colorTemp = paint.Color;
            paint.Color = Color.Black;
            canvas.DrawRect(readout_panel, paint);
            paint.Color = colorTemp;
            paint.SetStyle(Paint.Style.Stroke);
            canvas.DrawRect(readout_panel, paint);
        }

        /// <summary>
        /// Lists repair steps only for an IRepairable selection and highlights the current one. It
        /// skips scroll_line/2 entries (scroll_line in tablet mode), starts on line two when the
        /// phone offset is odd, and stops once readout_lines rows are used.
        /// </summary>
        public void DrawInstructions(Canvas canvas, Paint paint, Color primaryColor, float charHeight,
                    AwayTeamObject selected)
        {
            if (selected != null && (selected as IRepairable) != null)
            {
                IRepairable repair = (IRepairable)selected;
                int line_count = 0;
                int count = this.scroll_line / 2;
                bool skip_line_two = (this.scroll_line % 2) != 0;
                float ypos = readout_panel.Top;
                float textsize = charHeight * 0.86f;
                if (tablet_mode)
                {
                    skip_line_two = false;
                    count = this.scroll_line;
                    textsize = charHeight * 1.35f;
                }
                paint.TextSize = textsize;
                paint.FakeBoldText = false;
                foreach (Instruction i in repair.GetInstructions())
                {
                    if (count > 0)
                    {
                        count--;
                        continue;
                    }
                    else if (skip_line_two)
                    {
                        skip_line_two = false;
                        if (repair.IsCurrentInstruction(i))
                        {
                            DrawTextBackground(canvas, paint, primaryColor, charHeight, ypos, false);
                        }
                        canvas.DrawText(i.GetLineTwo(), readout_panel.Left + 35, ypos + textsize, paint);
                        ypos += charHeight;
                        line_count++;
                    }
                    else
                    {
                        // The post-increment counts this row; in phone mode the second row is
                        // counted again below and drawn only if room remains.
                        if (line_count++ >= readout_lines)
                        {
                            break;
                        }
                        if (tablet_mode)
                        {
                            if (repair.IsCurrentInstruction(i))
                            {
                                DrawTextBackground(canvas, paint, primaryColor, charHeight * 2, ypos, false);
                            }
                            canvas.DrawText(i.GetLineOne() + " " + i.GetLineTwo(), readout_panel.Left + 10,
                                    ypos + textsize, paint);
                            ypos += charHeight * 2;
                        }
                        else
                        {
                            if (repair.IsCurrentInstruction(i))
                            {
                                DrawTextBackground(canvas, paint, primaryColor, charHeight, ypos, false);
                            }
                            canvas.DrawText(i.GetLineOne(), readout_panel.Left + 10, ypos + textsize, paint);
                            ypos += charHeight;
                            if (line_count++ < readout_lines)
                            {
                                if (repair.IsCurrentInstruction(i))
                                {
                                    DrawTextBackground(canvas, paint, primaryColor, charHeight, ypos, false);
                                }
                                canvas.DrawText(i.GetLineTwo(), readout_panel.Left + 35, ypos + textsize, paint);
                                ypos += charHeight;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same skipping, layout and row limit as DrawInstructions, but every row gets a
        /// half-transparent background in the message's own colour.
        /// </summary>
        public void DrawMessages(Canvas canvas, Paint paint, Color primaryColor, float charHeight,
                    IEnumerable<Message> messages)
        {
            int line_count = 0;
            int count = this.scroll_line / 2;
            bool skip_line_two = (this.scroll_line % 2) != 0;
            float ypos = readout_panel.Top;
            float textsize = charHeight * 0.86f;
            if (tablet_mode)
            {
                skip_line_two = false;
                count = this.scroll_line;
                textsize = charHeight * 1.35f;
            }
            paint.TextSize = textsize;
            paint.FakeBoldText = false;
            foreach (Message m in messages)
            {
                if (count > 0)
                {
                    count--;
                    continue;
                }
                else if (skip_line_two)
                {
                    skip_line_two = false;
                    DrawTextBackground(canvas, paint, m.GetColor(primaryColor), charHeight, ypos, true);
                    canvas.DrawText(m.GetLineTwo(), readout_panel.Left + 35, ypos + textsize, paint);
                    ypos += charHeight;
                    line_count++;
                }
                else
                {
                    if (line_count++ >= readout_lines)
                    {
                        break;
                    }
                    if (tablet_mode)
                    {
                        DrawTextBackground(canvas, paint, m.GetColor(primaryColor), charHeight * 2, ypos, true);
                        canvas.DrawText(m.GetLineOne() + " " + m.GetLineTwo(), readout_panel.Left + 10,
                                ypos + textsize, paint);
                        ypos += charHeight * 2;
                    }
                    else
                    {
                        DrawTextBackground(canvas, paint, m.GetColor(primaryColor), charHeight, ypos, true);
                        canvas.DrawText(m.GetLineOne(), readout_panel.Left + 10, ypos + textsize, paint);
                        ypos += charHeight;
                        if (line_count++ < readout_lines)
                        {
                            DrawTextBackground(canvas, paint, m.GetColor(primaryColor), charHeight, ypos, true);
                            canvas.DrawText(m.GetLineTwo(), readout_panel.Left + 35, ypos + textsize, paint);
                            ypos += charHeight;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills one row just inside the panel edges; the flag forces alpha 128, and otherwise the
        /// alpha comes from the colour. The paint ends white, which the following DrawText relies
        /// on.
        /// </summary>
        private void DrawTextBackground(Canvas canvas, Paint paint, Color primaryColor, float charHeight,
                    float y, bool opaque)
        {
            paint.Color = primaryColor;
            if (opaque)
            {
                paint.Alpha = 128;
            }
            bounds.Set(readout_panel.Left + 1, y + 1, readout_panel.Right - 1, y + charHeight + 1);
            canvas.DrawRect(bounds, paint);
            paint.Color = Color.White;
        }

    }
}
