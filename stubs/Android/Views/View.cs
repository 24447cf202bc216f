// Stand-in of the Android API: views, the window and its display, and touch events.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;

namespace Android.Views {
    public enum ViewStates {
        Visible = 0,
        Invisible = 4
    }

    public class View : Java.Lang.Object {
        public View(Context context) {
        }

        public event EventHandler Click;

        public int Id { get; set; } = -1;
        public ViewStates Visibility { get; set; } = ViewStates.Visible;
        public bool Enabled { get; set; } = true;
        public StatusBarVisibility SystemUiVisibility { get; set; }
        public ViewGroup Parent { get; internal set; }

        /** Whether the view is in an activity's window. */
        internal virtual bool Attached { get; set; }

        public bool CallOnClick() {
            if (Click == null) {
                return false;
            }
            Click(this, EventArgs.Empty);
            return true;
        }

        public virtual bool PerformClick() {
            return CallOnClick();
        }

        /// <summary>
        /// An empty body in this stub: the padding is not stored, unlike Android.
        /// </summary>
        public void SetPadding(int left, int top, int right, int bottom) {
        }

        public virtual bool OnTouchEvent(MotionEvent e) {
            return false;
        }

        /// <summary>
        /// Android returns null for id -1 (NO_ID); this stub instead matches the first view whose
        /// Id was never set, since every view starts at -1.
        /// </summary>
        public View FindViewById(int id) {
            foreach (View view in FindAll<View>()) {
                if (view.Id == id) {
                    return view;
                }
            }
            return null;
        }

        /** This view and those inside it, in layout order. */
        internal IEnumerable<T> FindAll<T>() where T : View {
            if (this is T self) {
                yield return self;
            }
            if (this is ViewGroup group) {
                foreach (View child in group.Children) {
                    foreach (T found in child.FindAll<T>()) {
                        yield return found;
                    }
                }
            }
        }
    }

    public class ViewGroup : View {
        internal readonly List<View> Children = new List<View>();

        public ViewGroup(Context context) : base(context) {
        }

        public virtual void AddView(View child) {
            Children.Add(child);
            child.Parent = this;
        }
    }

    [Flags]
    public enum StatusBarVisibility {
        Visible = 0
    }

    [Flags]
    public enum SystemUiFlags {
        HideNavigation = 2,
        Fullscreen = 4,
        ImmersiveSticky = 4096
    }

    public class Window : Java.Lang.Object {
        public View DecorView { get; } = new View(null);
    }

    public enum SurfaceOrientation {
        Rotation0 = 0,
        Rotation90 = 1,
        Rotation270 = 3
    }

    public class Display : Java.Lang.Object {
        public SurfaceOrientation Rotation {
            // Fixed at Rotation0 in this stub; Android reports the display's real rotation.
            get { return SurfaceOrientation.Rotation0; }
        }

        public void GetSize(Point outSize) {
            outSize.X = Android.App.ActivityThread.DisplayWidth;
            outSize.Y = Android.App.ActivityThread.DisplayHeight;
        }
    }

    public interface IWindowManager {
        Display DefaultDisplay { get; }
    }

    internal class WindowManager : Java.Lang.Object, IWindowManager {
        internal static readonly WindowManager Instance = new WindowManager();

        public Display DefaultDisplay { get; } = new Display();
    }

    [Flags]
    public enum MotionEventActions {
        Down = 0,
        Up = 1,
        Move = 2,
        Mask = 255
    }

    public sealed class MotionEvent : Java.Lang.Object {
        private readonly float x;
        private readonly float y;

        private MotionEvent(MotionEventActions action, float x, float y) {
            Action = action;
            this.x = x;
            this.y = y;
        }

        public MotionEventActions Action { get; }

        /// <summary>
        /// This stub ignores downTime, eventTime and metaState; only the action and position are
        /// kept.
        /// </summary>
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState) {
            return new MotionEvent(action, x, y);
        }

        public float GetX() {
            return x;
        }

        public float GetY() {
            return y;
        }
    }
}

namespace Android.Views.InputMethods {
    /** The app names this namespace but calls nothing in it. */
    public class InputMethodManager : Java.Lang.Object {
    }
}
