// Stand-in of the Android API: dialogs and toasts print what they show; the dialog on screen can be answered.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Android.App {
    public class AlertDialog : Java.Lang.Object {
        private readonly string title;
        private readonly View view;
        private readonly string negativeText;
        private readonly EventHandler<DialogClickEventArgs> negative;

        private AlertDialog(Builder builder) {
            title = builder.title;
            view = builder.view;
            negativeText = builder.negativeText;
            negative = builder.negative;
        }

        /** The dialog on screen, or null (a stand-in hook for the host). */
        public static AlertDialog Current { get; private set; }

        public string Title {
            get { return title; }
        }

        /** The text that the dialog's views show. */
        public string Text {
            get {
                var texts = new List<string>();
                if (view != null) {
                    foreach (TextView text in view.FindAll<TextView>()) {
                        texts.Add(text.Text);
                    }
                }
                return string.Join("\n", texts);
            }
        }

        public string[] Buttons {
            get { return negativeText == null ? new string[0] : new[] { negativeText }; }
        }

        /** Presses the button with this text: the dialog closes and its listener is told. */
        public bool Click(string buttonText) {
            if (buttonText != negativeText) {
                return false;
            }
            Dismiss();
            if (negative != null) {
                negative(this, new DialogClickEventArgs());
            }
            return true;
        }

        public void Dismiss() {
            if (Current == this) {
                Current = null;
            }
        }

        public class Builder : Java.Lang.Object {
            internal string title;
            internal View view;
            internal string negativeText;
            internal EventHandler<DialogClickEventArgs> negative;

            public Builder(Context context) {
            }

            public Builder SetTitle(string title) {
                this.title = title;
                return this;
            }

            public Builder SetView(View view) {
                this.view = view;
                return this;
            }

            /// <summary>
            /// Only one negative button is kept; Android's builder also offers positive and neutral
            /// buttons, which this stub lacks.
            /// </summary>
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) {
                negativeText = text;
                negative = handler;
                return this;
            }

            /// <summary>
            /// Draws nothing: the title, text and buttons are printed and the dialog becomes
            /// Current, replacing any earlier one.
            /// </summary>
            public AlertDialog Show() {
                var dialog = new AlertDialog(this);
                Current = dialog;
                Console.WriteLine("dialog: " + title);
                Console.WriteLine(dialog.Text);
                Console.WriteLine("dialog buttons: " + string.Join(", ", dialog.Buttons));
                return dialog;
            }
        }
    }
}

namespace Android.Widget {
    public enum ToastLength {
        Short = 0
    }

    public class Toast : Java.Lang.Object {
        private readonly string text;

        private Toast(string text) {
            this.text = text;
        }

        /// <summary>
        /// The duration is ignored here: Show prints the text at once and nothing stays on screen,
        /// unlike Android.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) {
            return new Toast(text);
        }

        public static Toast MakeText(Context context, int resId, ToastLength duration) {
            return new Toast(context.Resources.GetString(resId));
        }

        public void Show() {
            Console.WriteLine("toast: " + text);
        }
    }
}
