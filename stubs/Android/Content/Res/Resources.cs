// Stand-in of the Android API: the app's resources, read from Resources/ beside the program by the
// names that the app's Resource class (made by aapt) gives each id.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Android.Content.Res {
    public class Resources {
        private static readonly object sync = new object();
        private static Dictionary<int, (string type, string name)> names;
        private static Dictionary<string, int> ids;
        private static Dictionary<string, string> strings;
        private static Dictionary<string, string[]> arrays;
        private static Dictionary<string, string> colors;

        internal static string Folder {
            get { return System.IO.Path.Combine(AppContext.BaseDirectory, "Resources"); }
        }

        public string GetString(int id) {
            return strings[Name(id, "string")];
        }

        public string[] GetStringArray(int id) {
            // a fresh array each call, as on Android: callers change them
            return (string[])arrays[Name(id, "array")].Clone();
        }

        internal int GetColor(int id) {
            return Color.ParseColor(colors[Name(id, "color")]).ToArgb();
        }

        internal Drawable GetDrawable(int id) {
            Load();
            if (!names.ContainsKey(id)) {
                // Framework drawables come from the xhdpi folder of a framework resource package
                // at a fixed path, whatever the screen density, where Android picks by density.
                return new BitmapDrawable(this, BitmapFactory.DecodeStream(OpenFrameworkDrawable(id)));
            }
            return new BitmapDrawable(this, BitmapFactory.DecodeFile(FindFile("drawable", Name(id, "drawable"))));
        }

        /** A framework icon, from the framework's resources that the build uses too (IcMenuMore: ic_menu_more). */
        private static Stream OpenFrameworkDrawable(int id) {
            string name = typeof(Android.Resource.Drawable).GetFields().First(f => (int)f.GetValue(null) == id).Name;
            name = System.Text.RegularExpressions.Regex.Replace(name, "(?<!^)([A-Z])", "_$1").ToLowerInvariant();
            var apk = System.IO.Compression.ZipFile.OpenRead("/usr/share/android-framework-res/framework-res.apk");
            var stream = new MemoryStream();
            using (apk) {
                apk.GetEntry("res/drawable-xhdpi-v4/" + name + ".png").Open().CopyTo(stream);
            }
            stream.Position = 0;
            return stream;
        }

        internal static string FindFile(string folder, string name) {
            string path = Directory.GetFiles(System.IO.Path.Combine(Folder, folder))
                .FirstOrDefault(f => System.IO.Path.GetFileNameWithoutExtension(f) == name);
            if (path == null) {
                throw new NotFoundException("No " + folder + " file " + name);
            }
            return path;
        }

        /** Resolves a reference such as "@string/credits" or "@+id/hostButton", or returns the text itself. */
        internal static string Resolve(string value) {
            // Only @string/ references are resolved here; a reference of any other type comes back
            // as it is written, where Android would resolve it.
            if (value != null && value.StartsWith("@string/")) {
                Load();
                return strings[value.Substring(8)];
            }
            return value;
        }

        internal static string[] GetArray(string name) {
            Load();
            return (string[])arrays[name].Clone();
        }

        internal static int GetId(string type, string name) {
            Load();
            int id;
            if (!ids.TryGetValue(type + "/" + name, out id)) {
                throw new NotFoundException("No resource " + type + "/" + name);
            }
            return id;
        }

        internal static string Name(int id, string type) {
            Load();
            (string type, string name) entry;
            if (!names.TryGetValue(id, out entry) || entry.type != type) {
                throw new NotFoundException("Resource ID #0x" + id.ToString("x") + " is not a " + type);
            }
            return entry.name;
        }

        private static void Load() {
            lock (sync) {
                if (names != null) {
                    return;
                }
                var table = new Dictionary<int, (string, string)>();
                var byName = new Dictionary<string, int>();
                Type resource = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => a != typeof(Resources).Assembly)
                    .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException) { return new Type[0]; } })
                    .First(t => t.Name == "Resource" && t.GetNestedType("Layout") != null);
                foreach (Type nested in resource.GetNestedTypes()) {
                    string type = nested.Name.ToLowerInvariant();
                    foreach (FieldInfo field in nested.GetFields(BindingFlags.Public | BindingFlags.Static)) {
                        if (field.FieldType == typeof(int)) {
                            table[(int)field.GetValue(null)] = (type, field.Name);
                            byName[type + "/" + field.Name] = (int)field.GetValue(null);
                        }
                    }
                }
                strings = new Dictionary<string, string>();
                arrays = new Dictionary<string, string[]>();
                colors = new Dictionary<string, string>();
                foreach (string file in Directory.GetFiles(System.IO.Path.Combine(Folder, "values"), "*.xml")) {
                    foreach (XElement e in XDocument.Load(file).Root.Elements()) {
                        string name = (string)e.Attribute("name");
                        switch (e.Name.LocalName) {
                            case "string": strings[name] = Unescape(e.Value); break;
                            case "color": colors[name] = e.Value.Trim(); break;
                            case "string-array": arrays[name] = e.Elements("item").Select(i => Unescape(i.Value)).ToArray(); break;
                        }
                    }
                }
                foreach (string key in arrays.Keys.ToList()) {
                    arrays[key] = arrays[key].Select(Resolve).ToArray();
                }
                ids = byName;
                names = table;
            }
        }

        /** Android's string rules: outer quotes keep the text as it is, backslash escapes, runs of white space fold. */
        private static string Unescape(string text) {
            text = text.Trim();
            // Only quotes around the whole text are honoured; Android also lets a quoted part
            // inside the text keep its spaces.
            if (text.Length > 1 && text[0] == '"' && text[text.Length - 1] == '"') {
                text = text.Substring(1, text.Length - 2);
            } else {
                text = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ");
            }
            var result = new StringBuilder();
            for (int i = 0; i < text.Length; i++) {
                if (text[i] == '\\' && i + 1 < text.Length) {
                    char c = text[++i];
                    result.Append(c == 'n' ? '\n' : c == 't' ? '\t' : c);
                } else {
                    result.Append(text[i]);
                }
            }
            return result.ToString();
        }

        public class NotFoundException : Exception {
            public NotFoundException(string message) : base(message) {
            }
        }
    }
}
