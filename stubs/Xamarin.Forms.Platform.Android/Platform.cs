// Stand-in for Xamarin.Forms.Platform.Android: the activity that loads the Forms app, the renderer base
// classes the app derives from, and the attribute that registers them. Headless: LoadApplication does a
// renderer's share (see Screen), and nothing instantiates renderers here.
using System.ComponentModel;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        protected override void OnCreate(global::Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        protected override void OnActivityResult(int requestCode, global::Android.App.Result resultCode, global::Android.Content.Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
        }

        public void LoadApplication(Application application)
        {
            AndroidHost.Screen.Show(application);
        }
    }

    public class ElementChangedEventArgs<TElement> : System.EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    /// <summary>
    /// Base of a renderer that shows a Forms view through a native view. Nothing creates renderers
    /// in the headless host, so no element is ever attached.
    /// </summary>
    public class ViewRenderer<TView, TNativeView> where TView : View where TNativeView : global::Android.Views.View
    {
        public ViewRenderer()
        {
            Context = Forms.Context;
        }

        public global::Android.Content.Context Context { get; }
        public TView Element { get; }
        public TNativeView Control { get; private set; }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TView> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        protected void SetNativeControl(TNativeView control)
        {
            Control = control;
        }
    }

    public class WebViewRenderer : ViewRenderer<WebView, global::Android.Webkit.WebView>
    {
    }

    public class EditorRenderer : ViewRenderer<Editor, global::Android.Widget.EditText>
    {
    }
}

namespace Xamarin.Forms
{
    /// <summary>
    /// Names the renderer of a Forms view, as Forms' Android platform declares it. Nothing reads it in
    /// the headless host.
    /// </summary>
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(System.Type handler, System.Type target) : base(handler, target)
        {
        }
    }
}
