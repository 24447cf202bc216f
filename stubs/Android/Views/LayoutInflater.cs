// Stand-in of the Android API: turns a layout of Resources/layout into widget objects.
using System;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Widget;

namespace Android.Views {
    internal static class LayoutInflater {
        private static readonly XNamespace android = "http://schemas.android.com/apk/res/android";

        internal static View Inflate(Context context, int layoutResId) {
            string name = Resources.Name(layoutResId, "layout");
            return Create(context, XDocument.Load(Resources.FindFile("layout", name)).Root);
        }

        private static View Create(Context context, XElement element) {
            View view;
            switch (element.Name.LocalName) {
                case "LinearLayout": view = new LinearLayout(context); break;
                case "ScrollView": view = new ScrollView(context); break;
                case "RadioGroup": view = new RadioGroup(context); break;
                case "TextView": view = new TextView(context); break;
                case "EditText": view = new EditText(context); break;
                case "Button": view = new Button(context); break;
                case "RadioButton": view = new RadioButton(context); break;
                case "Spinner": view = new Spinner(context); break;
                // Only these eight tags inflate in this stub, and any other throws; Android builds
                // any view class it can find.
                default: throw new InvalidOperationException("No stand-in for the view " + element.Name.LocalName);
            }
            // Only the id, text, checked and entries attributes are read; Android also applies
            // layout parameters, padding and the rest, which this stub ignores.
            string id = (string)element.Attribute(android + "id");
            if (id != null) {
                view.Id = Resources.GetId("id", id.Substring(id.IndexOf('/') + 1));
            }
            if (view is TextView text) {
                text.Text = Resources.Resolve((string)element.Attribute(android + "text")) ?? "";
            }
            if (view is CompoundButton button) {
                button.Checked = (string)element.Attribute(android + "checked") == "true";
            }
            string entries = (string)element.Attribute(android + "entries");
            if (view is Spinner spinner && entries != null) {
                spinner.Adapter = new ArrayAdapter(context, 0, Resources.GetArray(entries.Substring(entries.IndexOf('/') + 1)));
            }
            if (view is ViewGroup group) {
                foreach (XElement child in element.Elements()) {
                    group.AddView(Create(context, child));
                }
            }
            return view;
        }
    }
}
