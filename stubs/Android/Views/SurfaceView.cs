// Stand-in of the Android API: a SurfaceView whose holder locks a canvas the size of the display and keeps
// the last frame that was posted.
using System.IO;
using Android.Content;
using Android.Graphics;

namespace Android.Views {
    public interface ISurfaceHolder {
        Surface Surface { get; }
        Canvas LockCanvas();
        void UnlockCanvasAndPost(Canvas canvas);
    }

    public class Surface : Java.Lang.Object {
        private readonly SurfaceView view;

        internal Surface(SurfaceView view) {
            this.view = view;
        }

        public bool IsValid {
            get { return view.Attached; }
        }
    }

    public class SurfaceView : View {
        private readonly SurfaceHolder holder;

        public SurfaceView(Context context) : base(context) {
            holder = new SurfaceHolder(this);
        }

        public ISurfaceHolder Holder {
            get { return holder; }
        }

        internal bool SaveFrame(string path) {
            return holder.SaveFrame(path);
        }

        private class SurfaceHolder : Java.Lang.Object, ISurfaceHolder {
            private readonly object sync = new object();
            private Bitmap back;
            private Bitmap front;

            internal SurfaceHolder(SurfaceView view) {
                Surface = new Surface(view);
            }

            public Surface Surface { get; }

            /// <summary>
            /// This stub never returns null and always gives a canvas the size of the display;
            /// Android returns null when the surface cannot be edited.
            /// </summary>
            public Canvas LockCanvas() {
                int width = Android.App.ActivityThread.DisplayWidth;
                int height = Android.App.ActivityThread.DisplayHeight;
                if (back == null || back.Width != width || back.Height != height) {
                    back = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
                }
                return new Canvas(back);
            }

            /// <summary>
            /// The canvas argument is ignored in this stub: whatever was drawn into the back bitmap
            /// is posted.
            /// </summary>
            public void UnlockCanvasAndPost(Canvas canvas) {
                lock (sync) {
                    Bitmap posted = back;
                    back = front;
                    front = posted;
                }
            }

            internal bool SaveFrame(string path) {
                lock (sync) {
                    if (front == null) {
                        return false;
                    }
                    using (var stream = File.Create(path)) {
                        front.Compress(Bitmap.CompressFormat.Png, 100, stream);
                    }
                    return true;
                }
            }
        }
    }
}
