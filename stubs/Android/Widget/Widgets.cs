// Stand-in of the Android API: the widgets that the app's layouts and dialogs hold.
using System;
using System.Collections;
using Android.Content;
using Android.Views;

namespace Android.Widget {
    public class LinearLayout : ViewGroup {
        public LinearLayout(Context context) : base(context) {
        }
    }

    public class ScrollView : ViewGroup {
        public ScrollView(Context context) : base(context) {
        }
    }

    public class TextView : View {
        public TextView(Context context) : base(context) {
        }

        public string Text { get; set; } = "";
    }

    public class EditText : TextView {
        public EditText(Context context) : base(context) {
        }
    }

    public class Button : TextView {
        public Button(Context context) : base(context) {
        }
    }

    /// <summary>
    /// PerformClick is not overridden here, so a tap does not toggle a plain CompoundButton in this
    /// stub; Android's CompoundButton toggles its state on performClick.
    /// </summary>
    public class CompoundButton : Button {
        private bool isChecked;

        public CompoundButton(Context context) : base(context) {
        }

        public virtual bool Checked {
            get { return isChecked; }
            set { isChecked = value; }
        }
    }

    public class RadioButton : CompoundButton {
        public RadioButton(Context context) : base(context) {
        }

        public override bool Checked {
            get { return base.Checked; }
            set {
                base.Checked = value;
                if (value && Parent is RadioGroup group) {
                    group.Checked(this);
                }
            }
        }

        /** A tap checks the button (a radio button is not unchecked by a tap), then tells the listener. */
        public override bool PerformClick() {
            if (!Checked) {
                Checked = true;
            }
            return CallOnClick();
        }
    }

    public class RadioGroup : LinearLayout {
        public RadioGroup(Context context) : base(context) {
        }

        internal void Checked(RadioButton button) {
            foreach (RadioButton other in FindAll<RadioButton>()) {
                if (other != button && other.Checked) {
                    other.Checked = false;
                }
            }
        }
    }

    public interface ISpinnerAdapter {
        int Count { get; }
        object GetItem(int position);
    }

    public class ArrayAdapter : Java.Lang.Object, ISpinnerAdapter {
        private readonly IList items;

        /// <summary>
        /// This stub ignores the context and the layout resource; only the list is kept.
        /// </summary>
        public ArrayAdapter(Context context, int resource, IList objects) {
            items = objects;
        }

        public int Count {
            get { return items.Count; }
        }

        public object GetItem(int position) {
            return items[position];
        }

        /// <summary>
        /// An empty body in this stub: Android uses this resource to lay out the drop-down items.
        /// </summary>
        public void SetDropDownViewResource(int resource) {
        }
    }

    public class AdapterView : ViewGroup {
        public AdapterView(Context context) : base(context) {
        }

        /// <summary>
        /// This stub carries only Position; Xamarin's ItemSelectedEventArgs also gives the Parent,
        /// View and Id.
        /// </summary>
        public class ItemSelectedEventArgs : EventArgs {
            public ItemSelectedEventArgs(int position) {
                Position = position;
            }

            public int Position { get; }
        }
    }

    public class Spinner : AdapterView {
        private ISpinnerAdapter adapter;
        private int reported = -1;

        public Spinner(Context context) : base(context) {
        }

        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        public int SelectedItemPosition { get; private set; }

        public ISpinnerAdapter Adapter {
            get { return adapter; }
            set {
                adapter = value;
                SelectedItemPosition = 0;
                if (reported != -1) {
                    // as on Android, a new adapter reports its selection again after the next layout
                    reported = -1;
                    Android.App.ActivityThread.Post(ReportSelection);
                }
            }
        }

        public object SelectedItem {
            get { return GetItemAtPosition(SelectedItemPosition); }
        }

        public object GetItemAtPosition(int position) {
            return adapter.GetItem(position);
        }

        /** Selects an item; the listener hears of it after the next layout, if it changed. */
        public void SetSelection(int position) {
            if (position < 0 || position >= adapter.Count) {
                throw new ArgumentOutOfRangeException(nameof(position));
            }
            SelectedItemPosition = position;
            Android.App.ActivityThread.Post(ReportSelection);
        }

        internal void ReportSelection() {
            if (reported == SelectedItemPosition || adapter == null || adapter.Count == 0) {
                return;
            }
            reported = SelectedItemPosition;
            ItemSelected?.Invoke(this, new ItemSelectedEventArgs(SelectedItemPosition));
        }
    }
}
